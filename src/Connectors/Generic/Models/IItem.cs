/*
 * Represents a work item as the synchronizer sees it: id, project, type, state, revision number
 * and history, fields, item and remote links, attachments and comments. It inherits Fetch from
 * IFetchable, and History is its only settable member.
 */
using System;
using System.Collections.Generic;
using synchronizer.Connectors.Generic.Models.Attachments;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Rest.Fetching;

namespace synchronizer.Connectors.Generic.Models
{
    public interface IItem : IFetchable
    {
        int Id { get; }

        string ProjectId { get; }

        /// <summary>
        /// Remote links are held in a collection separate from the item-to-item links in
        /// ItemsLinkCollection.
        /// </summary>
        IRemoteLinkCollection RemoteLinkCollection { get; } 
        
        IItemsLinkCollection ItemsLinkCollection { get; }

        string TypeName { get; }

        IFields Fields { get; }

        IRevisionCollection RevisionCollection { get; }

        int Revision { get; }

        string State { get; }

        bool IsDirty { get; }

        DateTime ChangedDate { get; }

        IAttachmentCollection AttachmentCollection { get; }

        ICommentCollection CommentCollection { get; }

        string History { get; set; }

        /// <summary>
        /// Returns external link strings for the given link type as a sequence, so it may contain
        /// several entries or none.
        /// </summary>
        IEnumerable<string> GetExternalLinks(string linkType);
    }
}
