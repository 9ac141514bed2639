/*
 * Narrows lists of Jira issues and TFS work items to those that match the profile's
 * synchronization filters of the same type. Each item is tested filter by filter, and the
 * profile's matching mode decides whether one passing filter is enough or every filter must pass.
 * A single field-value check, shared by both sides, applies the filter's operator
 * case-insensitively across all values of a field, and a missing or empty field is treated as one
 * empty string. Items that fail are logged and recorded as skipped in the initial-sync log.
 */
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using synchronizer.Mapping;
using synchronizer.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using static synchronizer.Services.InitialSyncLogService;

namespace synchronizer.Services
{
    public class FilterService : IFilterService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FilterService));

        /// <summary>
        /// Assigned from outside; the skip paths call it without a null check, so it must be set
        /// before any item can fail a filter.
        /// </summary>
        public IInitialSyncLogService InitialSyncLogService { get; set; }

        public IEnumerable<JToken> FilterIssues
            (SyncProfile profile, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<JToken> issues)
        {
            var filters = profile.SynchronizationFilters.Where(filter => filter.Type.Equals(FilterType.Jira)).ToList();

            // Don't filter if there are no filters
            if (!filters.Any())
            {
                // Returns the input sequence unchanged, not a materialized list.
                return issues;
            }

            // ToList evaluates every issue now, so skipped-issue logs are written during this call
            // rather than on later enumeration.
            var issuesList = issues.Where(issue =>
                    CheckIfIssueMatchesFilters(profile, new IssueModel(issue, jiraFieldsMeta), filters))
                .ToList();

            return issuesList;
        }

        public IEnumerable<IItem> FilterWorkItems
            (SyncProfile profile, IEnumerable<IItem> workItems)
        {
            var filters = profile.SynchronizationFilters.Where(filter => filter.Type.Equals(FilterType.Tfs)).ToList();

            // Don't filter if there are no filters
            if (!filters.Any())
            {
                return workItems;
            }

            var workItemsList = workItems.Where(workItem =>
                    CheckIfWorkItemMatchesFilters(profile, workItem, filters))
                .ToList();
            
            return workItemsList;
        }

        /// <summary>
        /// Walks the filters in order. In AtLeastOneFilter mode the first passing filter returns
        /// true; in any other mode every filter must pass. Example: if filter A fails and B passes,
        /// AtLeastOneFilter returns true at B, while any other mode returns false after logging the
        /// skip.
        /// </summary>
        private bool CheckIfIssueMatchesFilters(SyncProfile profile, IssueModel issue,
            IEnumerable<SynchronizationFilter> filters)
        {
            var isEveryFilterMatched = true;
            foreach (var filter in filters)
            {
                if (CheckIfIssueMatchesFilter(issue, filter))
                {
                    if (!profile.JiraFilterMatching.Equals(FilterMatching.AtLeastOneFilter))
                    {
                        continue;
                    }

                    Log.Debug("Issue " + issue.Key + " matches at least one filter");
                    return true;
                }

                // Marked on any failure, but the loop continues because in AtLeastOneFilter mode a
                // later filter may still pass.
                isEveryFilterMatched = false;
            }

            if (isEveryFilterMatched)
            {
                Log.Debug("Issue " + issue.Key + " matches all filters");
                return true;
            }

            const string message = "Issue {0} was skipped because it doesn't match filter settings.";
            string formattedMessage = string.Format(message, issue.Key);
            Log.Info(formattedMessage);
            // Recorded only while the profile's initial sync is in progress; AddLog ignores it
            // otherwise.
            InitialSyncLogService.AddLog(profile, InitialSyncLogType.Skipped, formattedMessage);
            return false;
        }

        /// <summary>
        /// Looks the field up by the Jira name produced from the filter's field id. When the field
        /// is absent, FirstOrDefault yields a default pair with a null Value, which falls into the
        /// empty-string case below.
        /// </summary>
        private bool CheckIfIssueMatchesFilter(IssueModel issue, SynchronizationFilter filter)
        {
            var issueField = issue.Fields
                    .FirstOrDefault(field => field.Key == FieldMapper.ToJiraRealFieldName(filter.FieldId));
            var fieldValues = issueField.Value;

            if (fieldValues == null || !fieldValues.Any())
            {
                // A missing or empty field compares as "", so NotEquals "Bug" or DoesntContain "x"
                // pass, while StartsWith "a" fails.
                fieldValues = new List<string> { "" };
            }

            return CheckIfAtLeastOneFieldValueMatchesFilter(fieldValues, filter.FieldValue, filter.Operator);
        }

        /// <summary>
        /// Same ordering and matching-mode rules as the issue check, but using the profile's TFS
        /// matching mode.
        /// </summary>
        private bool CheckIfWorkItemMatchesFilters(SyncProfile profile, IItem workItem, IEnumerable<SynchronizationFilter> filters)
        {
            var isEveryFilterMatched = true;
            foreach (var filter in filters)
            {
                if (CheckIfWorkItemMatchesFilter(workItem, filter))
                {
                    if (!profile.TfsFilterMatching.Equals(FilterMatching.AtLeastOneFilter))
                    {
                        continue;
                    }

                    Log.Debug("Work item #" + workItem.Id + " matches at least one filter");
                    return true;
                }

                isEveryFilterMatched = false;
            }

            if (isEveryFilterMatched)
            {
                Log.Debug("Work item #" + workItem.Id + " matches all filters");
                return true;
            }

            const string message = "Work item #{0} was skipped because it doesn't match filter settings.";
            string formattedMessage = string.Format(message, workItem.Id);
            Log.Info(formattedMessage);
            InitialSyncLogService.AddLog(profile, InitialSyncLogType.Skipped, formattedMessage);
            return false;
        }

        private bool CheckIfWorkItemMatchesFilter(IItem workItem, SynchronizationFilter filter)
        {
            IEnumerable<string> workItemFieldValue;
            // A field the work item lacks compares as one empty string, as on the Jira side.
            if (!workItem.Fields.Contains(filter.FieldId))
            {
                IEnumerable<string> fieldValues = new List<string> { "" };
                workItemFieldValue = fieldValues;
            }
            else
            {
                workItemFieldValue = GetWorkItemFieldValue(workItem.Fields, filter.FieldId);
            }

            bool atLeastOneFieldValueMatchesFilter = CheckIfAtLeastOneFieldValueMatchesFilter(workItemFieldValue, filter.FieldValue, filter.Operator);
            return atLeastOneFieldValueMatchesFilter;
        }

        /// <summary>
        /// System.Tags is split on a semicolon plus any following spaces, so "ui; backend;db" gives
        /// three values, each tested separately; any other field yields its single string value.
        /// </summary>
        private IEnumerable<string> GetWorkItemFieldValue(IFields fields, string filterFieldName)
        {
            var fieldValue = fields[filterFieldName].NullableToString();
            if (!fields.ReferenceName(filterFieldName).Equals("System.Tags")) return new List<string> { fieldValue };
            var tags = Regex.Split(fieldValue, @";[ ]*").ToList();
            return tags;
        }

        /// <summary>
        /// Negated operators pass only when no value matches, so tags ["ui", "db"] with NotEquals
        /// "ui" fail. Comparisons ignore case under the invariant culture, and an unknown operator
        /// returns false.
        /// </summary>
        public static bool CheckIfAtLeastOneFieldValueMatchesFilter
            (IEnumerable<string> fieldValue, string filterFieldValue, FilterOperator filterOperator)
        {
            switch (filterOperator)
            {
                case FilterOperator.Equals:
                    return fieldValue.Any(value => value.Equals(filterFieldValue, System.StringComparison.InvariantCultureIgnoreCase));
                case FilterOperator.NotEquals:
                    return !fieldValue.Any(value => value.Equals(filterFieldValue, System.StringComparison.InvariantCultureIgnoreCase));
                case FilterOperator.StartsWith:
                    return fieldValue.Any(value => value.StartsWith(filterFieldValue, System.StringComparison.InvariantCultureIgnoreCase));
                case FilterOperator.DoesntStartWith:
                    return !(fieldValue.Any(value => value.StartsWith(filterFieldValue, System.StringComparison.InvariantCultureIgnoreCase)));
                case FilterOperator.Contains:
                    return fieldValue.Any(value => value.IndexOf(filterFieldValue, System.StringComparison.InvariantCultureIgnoreCase) >= 0);
                case FilterOperator.DoesntContain:
                    return !(fieldValue.Any(value => value.IndexOf(filterFieldValue, System.StringComparison.InvariantCultureIgnoreCase) >= 0));
                default:
                    return false;
            }
        }
    }
}
