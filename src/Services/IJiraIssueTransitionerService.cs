/*
 * Transitions and updates a Jira issue from a work item when the implementation finds it needed,
 * driven by a field mapping with metadata. The interface extends IConfigured.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Sources;

namespace synchronizer.Services
{
    public interface IJiraIssueTransitionerService : IConfigured
    {
        /// <summary>
        /// The issue is a raw JSON token, the update data type is nested in
        /// JiraIssueTransitionerService, and the result is a bool.
        /// </summary>
        bool TransitionAndUpdateIssueIfNeeded(
            FieldMappingWithMeta fieldMappingWithMeta,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            IEnumerable<string> jiraMappedFields,
            JToken issue,
            IItem workItem,
            JiraIssueTransitionerService.IssueUpdateData issueUpdateData,
            SynchronizationContext context);
    }
}
