/*
 * Applies the profile's bulk issue filter to a single Jira issue by wrapping it in a one-element
 * list; true means the filter let it through, that is, the result is non-empty.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class IssueFilter
    {
        private readonly IFilterService filterService;
        /// <summary>
        /// Field metadata is supplied by the caller, which in the Jira cycle fetches it once per
        /// cycle object.
        /// </summary>
        private readonly Dictionary<string, JiraFieldMeta> jiraFieldsMeta;
        private readonly SyncProfile syncProfile;

        public IssueFilter(IFilterService filterService, Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            SyncProfile syncProfile)
        {
            this.filterService = filterService;
            this.jiraFieldsMeta = jiraFieldsMeta;
            this.syncProfile = syncProfile;
        }

        public bool NotInFilter(JToken issue)
        {
            try
            {
                return filterService
                    .FilterIssues(syncProfile, jiraFieldsMeta, new List<JToken> {issue})
                    .Any();
            }
            catch (SynchronizationException e)
            {
                // Rewrapping attaches the issue so that the error log names it.
                throw new JiraIssueSynchronizationException(issue, e);
            }
        }
    }
}
