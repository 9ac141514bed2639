/*
 * Builds a Jira JQL search string from a sync profile and an update-time window. The query always
 * restricts to the profile's Jira project and appends `updated` bounds only when the window ends
 * are not the `DateTime` sentinels. An `issuetype in (...)` clause is added only when the
 * profile's field mappings show that unmapped issue types are skipped. In that case, the mapped
 * Jira values of the issue-type mapping, and when subtasks sync from Jira also those of the
 * subtask mapping, are quoted into the list. Conditions are joined with `and` and the result is
 * ordered by `updated` ascending.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanguageExt;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Tfs4jira2.Utils;

namespace synchronizer.Tfs4jira2.Queries
{
    public class JqlQuery
    {
        //yyyy-MM-dd HH:mm
        private const string DATE_FORMAT = @"yyyy-MM-dd HH\:mm";

        private readonly SyncProfile syncProfile;
        /// <summary>
        /// `DateTime.MinValue` means no lower bound and `DateTime.MaxValue` (for `olderThan`) means
        /// no upper bound; neither produces a condition.
        /// </summary>
        private readonly DateTime newerThan;
        private readonly DateTime olderThan;

        public JqlQuery( SyncProfile syncProfile, DateTime newerThan, DateTime olderThan )
        {
            this.syncProfile = syncProfile;
            this.newerThan = newerThan;
            this.olderThan = olderThan;
        }

        /// <summary>
        /// Lets a query be passed wherever a string is expected; converting a null query throws
        /// because `ToString` is called on it.
        /// </summary>
        public static implicit operator string( JqlQuery jqlQuery )
        {
            return jqlQuery.ToString();
        }

        public override string ToString()
        {
            var conditions = ConstructConditions();
            // Example: project "ABC" with mapped types Bug and Story and no time bounds gives
            // `project = "ABC" and issuetype in ("Bug", "Story") Order By updated Asc`.
            return $"{string.Join(" and ", conditions)} Order By updated Asc";
        }

        private List<string> ConstructConditions()
        {
            var conditions = new List<string>
            {
                $"project = \"{syncProfile.JiraProject}\""
            };

            if( IsPossibleFilterByMappedIssueTypes() )
            {
                List<string> issueTypeMappings = GetMappedTypesForQuery();

                // Filtering was judged possible but no Jira values were found, and an empty `in
                // ()` list would be invalid JQL, so synchronization stops with an exception.
                if( issueTypeMappings.IsNullOrEmpty() )
                    throw new SynchronizationException( "There are no mapped values for Jira Issue Type mapping" );

                // Each mapped Jira value is wrapped in double quotes so that names containing
                // spaces stay one term.
                conditions.Add( $"{"issuetype"} in ({string.Join(", ", issueTypeMappings.Select(type => $"\"{type}\""))})" );
            }

            if ( newerThan != DateTime.MinValue )
            {
                var formatedDate = newerThan.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                conditions.Add($"updated >= \"{formatedDate}\"");
            }

            if (olderThan != DateTime.MaxValue)
            {
                string formatedDate = olderThan.ToString(DATE_FORMAT, CultureInfo.InvariantCulture);
                conditions.Add($"updated <= \"{formatedDate}\"");
            }

            return conditions;
        }

        /// <summary>
        /// Filtering by type is allowed only if unmapped issue types are skipped; when subtasks
        /// also come from Jira, unmapped subtask types must be skipped too, or those subtasks would
        /// be lost by the type filter.
        /// </summary>
        private bool IsPossibleFilterByMappedIssueTypes()
        {
            if (syncProfile.FieldMappings.IsNullOrEmpty())
            {
                return false;
            }

            if (IsSubtasksSynchronizationFromJiraEnabled() && !IsPossibleFilterWithSubtaskMapping())
            {
                return false;
            }

            return IsPossibleFilterWithIssueTypesMapping();
        }

        private bool IsPossibleFilterWithIssueTypesMapping()
        {
            // Requires an issue-type mapping in skip mode whose Jira default is exactly "-skip-",
            // meaning unmapped types are not synchronized anyway.
            return syncProfile.FieldMappings.Any(
                mapping => mapping.IsIssueTypeMapping
                           && mapping.MappingMode == (int) EMappingMode.NOT_EQUAL_WITH_SKIP
                           && "-skip-".Equals(mapping.JiraDefaultValue)
            );
        }

        private bool IsPossibleFilterWithSubtaskMapping()
        {
            // Unlike the issue-type check, an empty or null Jira default also counts as skipping
            // for subtasks.
            return syncProfile.FieldMappings.Any(
                mapping => mapping.IsIssueSubtaskMapping
                           && mapping.MappingMode == (int) EMappingMode.NOT_EQUAL_WITH_SKIP
                           && (mapping.JiraDefaultValue.IsNullOrEmpty() ||
                               "-skip-".Equals(mapping.JiraDefaultValue))
            );
        }

        private List<string> GetMappedTypesForQuery()
        {
            var jiraValues = new List<string>();

            var issueMappings = GetMappedIssueTypes();
            jiraValues.AddRange(issueMappings);

            if (IsSubtasksSynchronizationFromJiraEnabled())
            {
                var subtaskMappings = GetMappedSubtaskTypes();
                jiraValues.AddRange(subtaskMappings);
            }

            return jiraValues;
        }

        private IEnumerable<string> GetMappedIssueTypes()
        {
            // Only the first issue-type mapping is used; a null from `FirstOrDefault` converts to
            // `None`, which yields an empty list.
            Option<FieldMapping> issueTypeMapping = syncProfile.FieldMappings
                .FirstOrDefault(mapping => mapping.IsIssueTypeMapping);
            return issueTypeMapping
                .Some(mapping => mapping.ValueMappings.Select(valueMapping => valueMapping.JiraValue))
                .None(() => new List<string>());
        }

        private IEnumerable<string> GetMappedSubtaskTypes()
        {
            Option<FieldMapping> subtaskMapping = syncProfile.FieldMappings
                .FirstOrDefault(mapping => mapping.IsIssueSubtaskMapping);
            return subtaskMapping
                .Some(mapping => mapping.ValueMappings.Select(valueMapping => valueMapping.JiraValue))
                .None(() => new List<string>());
        }

        private bool IsSubtasksSynchronizationFromJiraEnabled()
        {
            // True for `From_Jira` and `Both_Directions`; any other direction leaves subtask types
            // out of the filter.
            return syncProfile.SubtaskSyncDirection.Equals((int) ESynchronizationDirection.From_Jira) 
                || syncProfile.SubtaskSyncDirection.Equals( (int)ESynchronizationDirection.Both_Directions );
        }
    }
}
