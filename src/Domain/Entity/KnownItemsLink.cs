using System;
using System.ComponentModel.DataAnnotations;
using LanguageExt.UnsafeValueAccess;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Entity Framework entity for a link between two items that is known to exist on both sides:
    /// the Jira issue link between issue 1 and issue 2 and the TFS link between work item 1 and
    /// work item 2 of a sync profile.
    /// </summary>
    public class KnownItemsLink
    {
        public int Id { get; set; }

        public Guid SyncProfileGuid { get; set; }

        [MaxLength(255)]
        public string JiraIssue1Key { get; set; }

        [MaxLength(255)]
        public string JiraIssue2Key { get; set; }

        public int JiraLinkType { get; set; }

        public int TfsWorkItem1Id { get; set; }

        public int TfsWorkItem2Id { get; set; }

        [MaxLength(200)]
        public string TfsLinkType { get; set; }

        public KnownItemsLink()
        {
        }

        /// <summary>
        /// Takes both sides from the link model; a side missing in the model is stored as null
        /// (keys) or 0 (work item ids).
        /// </summary>
        public KnownItemsLink(ItemsLink itemsLink, Guid syncProfileGuid)
        {
            SyncProfileGuid = syncProfileGuid;
            JiraIssue1Key = itemsLink.JiraIssue1Key.ValueUnsafe();
            JiraIssue2Key = itemsLink.JiraIssue2Key.ValueUnsafe();
            JiraLinkType = itemsLink.JiraLinkType;
            TfsWorkItem1Id = itemsLink.TfsWorkItem1Id.ValueUnsafe();
            TfsWorkItem2Id = itemsLink.TfsWorkItem2Id.ValueUnsafe();
            TfsLinkType = itemsLink.TfsLinkType;
        }
    }
}
