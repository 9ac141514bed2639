using LanguageExt;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace synchronizer.Tfs4jira2.Queries
{
    /// <summary>
    /// Builds the WIQL text listing work items of one team project changed within a date window,
    /// ordered oldest change first, optionally narrowed to the mapped work item types.
    /// </summary>
    public class WiqlQuery
    {
        private const string DATE_FORMAT = "yyyy-MM-ddTHH\\:mm\\:ssK";
        private readonly SyncProfile syncProfile;
        private readonly string projectName;
        private readonly DateTime newerThan;
        /// <summary>
        /// Left at MaxValue by the first constructor, which means no upper bound is added to the
        /// query.
        /// </summary>
        private readonly DateTime olderThan = DateTime.MaxValue;

        public WiqlQuery(SyncProfile syncProfile, string projectName, DateTime newerThan)
        {
            this.newerThan = newerThan;
            this.projectName = projectName;
            this.syncProfile = syncProfile;
        }

        public WiqlQuery(SyncProfile syncProfile, string projectName, DateTime newerThan, DateTime olderThan)
        {
            this.syncProfile = syncProfile;
            this.projectName = projectName;
            this.newerThan = newerThan;
            this.olderThan = olderThan;
        }

        /// <summary>
        /// Lets the query be passed wherever a string is expected; a null instance throws here.
        /// </summary>
        public static implicit operator string(WiqlQuery wiqlQuery) => wiqlQuery.ToString();

        public override string ToString()
        {
            var conditions = ConstructConditions();

            return (
                "Select [System.Id], [System.Title] From WorkItems " +
                string.Format("Where {0} Order By [System.ChangedDate] Asc", string.Join(" and ", conditions))
            );
        }

        private List<string> ConstructConditions()
        {
            // Single quotes are doubled so a project name such as O'Brien stays inside the WIQL
            // string literal; a null name yields an empty literal.
            var conditions = new List<string> { string.Format("[System.TeamProject] = '{0}'", projectName?.Replace("'", "''")) };

            if (IsPossibleFilterByMappedWorkItemTypes())
            {
                var mappedTypes = GetMappedTypesForQuery();
                // Filtering was judged possible but yielded no types, and an empty "in ()" list is
                // not sent, so the run is stopped instead.
                if (mappedTypes.IsNullOrEmpty()) { throw new synchronizer.Exceptions.SynchronizationException("There are no mapped values for TFS Work Item Type mapping");  }
                conditions.Add(
                    string.Format(
                        "[{0}] in ({1})", 
                        syncProfile.TfsWorkItemTypeField,
                        string.Join(", ", mappedTypes.Select(type => string.Format("'{0}'", type?.Replace("'", "''"))))
                    )
                );
            }

            // newerThan is formatted as given, with no conversion to UTC, so a Local value keeps
            // its offset through "K" and an Unspecified one gets no zone suffix.
            if (newerThan != DateTime.MinValue) { conditions.Add(string.Format("[System.ChangedDate] >= '{0}'", newerThan.ToString(DATE_FORMAT, CultureInfo.InvariantCulture))); }
            // olderThan is converted to UTC first, so "K" renders it with a trailing Z.
            if (olderThan != DateTime.MaxValue) { conditions.Add(string.Format("[System.ChangedDate] <= '{0}'", olderThan.ToUniversalTime().ToString(DATE_FORMAT, CultureInfo.InvariantCulture))); }

            return conditions;
        }

        /// <summary>
        /// At least one of the parent's WorkItemType or subtask's WorkItemType fields should not have specified mappedTypes.
        /// If not, we cannot use WorkItemTypes but making the comparison using other fields.
        /// For those cases, we will not specify the WorkItemType field in the Wiql
        /// </summary>
        private bool IsPossibleFilterByMappedWorkItemTypes()
        {
            // With no field mappings there is nothing to filter by, so every type in the project
            // is queried.
            if (syncProfile.FieldMappings.IsNullOrEmpty()) { return false; }

            // When subtasks come from TFS, the subtask mapping must also allow filtering, or
            // subtask items would be excluded by the type list.
            if (IsSubtasksSynchronizationFromTfsEnabled() && !IsPossibleFilterWithSubtaskMapping()) { return false; }

            return IsPossibleFilterWithWorkItemTypesMapping();
        }

        /// <summary>
        /// If the WorkItemType Mapping is using a ValueMapping to default value, we cannot make use of the WorkItemType comparison when searching for TFS Items
        /// As ValueMappings with default value are affecting the WorkItemType field informed on the wiql query
        /// </summary>
        bool IsPossibleFilterWithWorkItemTypesMapping()
        {
            // Filtering needs a work item type mapping in mode 2 whose default is "-skip-", so
            // unmapped types are skipped anyway and excluding them in the query loses nothing.
            return syncProfile.FieldMappings
                .Any(mapping => mapping.IsWorkItemTypeMapping && 
                                mapping.MappingMode == 2 && 
                                "-skip-".Equals(mapping.TfsDefaultValue));
        }

        /// <summary>
        /// If the WorkItemType Mapping is using a ValueMapping to default value, we cannot make use of the WorkItemType comparison when searching for TFS Items
        /// As ValueMappings with default value are affecting the WorkItemType field informed on the wiql query
        /// </summary>
        bool IsPossibleFilterWithSubtaskMapping()
        {
            // Unlike the parent check, an empty or null default is also accepted for the subtask
            // mapping.
            return syncProfile.FieldMappings
                .Any(mapping => mapping.IsWorkItemSubtaskMapping && 
                                mapping.MappingMode == 2 && 
                                ((mapping.TfsDefaultValue.IsNullOrEmpty()) || "-skip-".Equals(mapping.TfsDefaultValue)));
        }

        /// <summary>
        /// Retrieves the values defined for WorkItems to be retrieved
        /// This comes from the WorkItemType mapping definition and the mapped subtask values when the subtask synchronization is activated
        /// </summary>
        private List<string> GetMappedTypesForQuery()
        {
            // Duplicates are kept when parent and subtask mappings share a type; the "in" list
            // still matches the same items.
            var totalMappedTypes = new List<string>();

            IEnumerable<string> workItemMappedTypes = GetMappedWorkItemTypes();
            totalMappedTypes.AddRange(workItemMappedTypes);

            if (IsSubtasksSynchronizationFromTfsEnabled())
            {
                IEnumerable<string> subtasksMappedTypes = GetMappedSubtaskTypes();
                totalMappedTypes.AddRange(subtasksMappedTypes);
            }

            return totalMappedTypes;
        }

        private IEnumerable<string> GetMappedWorkItemTypes()
        {
            // Only the first work item type mapping is used; a null result becomes None and gives
            // an empty list.
            Option<FieldMapping> mappingOption = syncProfile.FieldMappings.FirstOrDefault(mapping => mapping.IsWorkItemTypeMapping);
            return mappingOption.Some(mapping => mapping.ValueMappings.Select(valueMapping => valueMapping.TfsValue))
                                .None(() => new List<string>());
        }

        private IEnumerable<string> GetMappedSubtaskTypes()
        {
            Option<FieldMapping> subtaskMappingOption = syncProfile.FieldMappings.FirstOrDefault(mapping => mapping.IsWorkItemSubtaskMapping);
            return subtaskMappingOption.Some(mapping => mapping.ValueMappings.Select(valueMapping => valueMapping.TfsValue))
                                .None(() => new List<string>());
        }

        private bool IsSubtasksSynchronizationFromTfsEnabled()
        {
            return (syncProfile.SubtaskSyncDirection & SubtaskSyncDirection.FromTFSToJIRA) == SubtaskSyncDirection.FromTFSToJIRA;
        }
    }
}
