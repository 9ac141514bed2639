/*
 * The read-only export shape of a whole sync profile. It holds TFS and Jira connection settings,
 * custom AD lookup settings, the sync interval and error handling, and sync directions for items,
 * comments and subtasks. It also holds filter matching, state and the nested field mappings,
 * filters and linking configurations, and every member is get-only.
 */
using System;
using System.Collections.Generic;
using synchronizer.Domain.Entity;

namespace synchronizer.Models.Export
{
    public interface ISyncProfileExport
    {
        Guid Guid { get; }
        string Name { get; }
        string TfsUrl { get; }
        /// <summary>
        /// Only user names and the domain appear here; the shape has no password member.
        /// </summary>
        string TfsUser { get; }
        string TfsDomain { get; }
        string TfsCollection { get; }
        string TfsProject { get; }
        string TfsJiraCustomFieldName { get; }
        string TfsJiraReporter { get; }
        string JiraUrl { get; }
        string JiraUser { get; }
        string JiraProject { get; }
        string JiraTfsCustomFieldId { get; }
        bool HostedTfs { get; }
        bool UseTfsHistory { get; }
        bool OnDemandJira { get; }
        string JiraVersion { get; }
        string TfsVersion { get; }
        bool UseCustomAdUserProperty { get; }
        string CustomAdHost { get; }
        string CustomAdLogin { get; }
        string CustomAdIdentityType { get; }
        /// <summary>
        /// The interval, error handling, attachment mode and the three direction settings are
        /// exported as raw ints.
        /// </summary>
        int SyncInterval { get; }
        int ErrorhandlingMode { get; }
        int AttachmentMappingMode { get; }
        int SyncDirection { get; }
        int CommentSyncDirection { get; }
        int SubtaskSyncDirection { get; }
        string TfsLinkTypeForSubtasks { get; }
        /// <summary>
        /// Filter matching and State are enum-typed, unlike the int settings above them.
        /// </summary>
        FilterMatching JiraFilterMatching { get; }
        FilterMatching TfsFilterMatching { get; }
        SyncProfileState State { get; }
        List<FieldMapping> FieldMappings { get; }
        List<SynchronizationFilter> SynchronizationFilters { get; }
        List<ItemsLinkingConfiguration> ItemsLinkingConfigurations { get; }
    }
}
