/*
 * Filters Jira issues before pairing. Subtasks are dropped when the profile lacks the
 * FromJIRAToTFS subtask flag, and then each issue whose mapped TFS type contains -skip- is dropped
 * and logged. ShouldKeep reuses this bulk path for one issue and rewraps a
 * SynchronizationException with that issue.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Mapping;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class SkipIssues
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SkipIssues));

        private readonly IJiraService jiraService;
        private readonly ITfsService tfsService;

        public SkipIssues(IJiraService jiraService, ITfsService tfsService)
        {
            this.jiraService = jiraService;
            this.tfsService = tfsService;
        }

        public bool ShouldKeep(JToken issue, SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                // A non-empty result means the issue survived both stages.
                return RemoveIssuesToSkip(new List<JToken> {issue}, context, cancellationToken).Any();
            }
            catch (SynchronizationException e)
            {
                throw new JiraIssueSynchronizationException(issue, e);
            }
        }

        public IEnumerable<JToken> RemoveIssuesToSkip(IEnumerable<JToken> issues, SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            // Zero means the FromJIRAToTFS bit is clear, whatever other bits are set.
            if ((context.SyncProfile.SubtaskSyncDirection & SubtaskSyncDirection.FromJIRAToTFS) == 0)
            {
                issues = RemoveSubtasks(issues);
            }

            // Despite its name, this list collects the issues to keep.
            var skip = new List<JToken>();
            // Fetched once per call and shared by every type lookup in the loop.
            var jiraFieldsMeta = jiraService.GetCachedFieldsMetadata(context.SyncProfile);
            foreach (var issue in issues)
            {
                try
                {
                    // A null mapped type is kept, as is any type without -skip-. Contains also
                    // matches values that merely include the marker.
                    string tfsIssueType = FieldMapper.GetTfsIssueType(tfsService, context, jiraFieldsMeta, issue,
                        cancellationToken);
                    if (tfsIssueType != null && tfsIssueType.Contains("-skip-"))
                    {
                        var message =
                            $"Issue {issue["key"]} was skipped because issue type {issue["fields"]["issuetype"]["name"]} is not mapped.";
                        Log.Info(message);
                        continue;
                    }
                }
                catch (MappingException)
                {
                    // ignore mapping failures, since the invalid mapping should be skipped.
                    // Correct mapping occurs for valid TFS types.
                }

                // Reached for kept types and also after a MappingException, so an issue whose
                // mapping fails is kept rather than skipped.
                skip.Add(issue);
            }

            // The result is a materialized list, so the loop and its log lines run right away
            // rather than on enumeration.
            return skip;
        }

        /// <summary>
        /// Returns a new list without subtasks, and each dropped subtask is logged at info level.
        /// </summary>
        private IEnumerable<JToken> RemoveSubtasks(IEnumerable<JToken> issues)
        {
            var skip = new List<JToken>();
            foreach (var issue in issues)
            {
                if (issue["fields"]["issuetype"]["subtask"].Value<bool>())
                {
                    var message =
                        $"Issue {issue["key"]} was skipped because issue is a subtask.(subtask sync might be disabled)";
                    Log.Info(message);
                    continue;
                }

                skip.Add(issue);
            }

            return skip;
        }
    }
}
