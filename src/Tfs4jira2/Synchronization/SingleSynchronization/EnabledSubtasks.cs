using log4net;
using Newtonsoft.Json.Linq;
using System.Threading;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class EnabledSubtasks
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EnabledSubtasks));
        private readonly ISubtaskSynchronizationService subtasksSynchronizer;
        private readonly ITfsService tfsService;

        public EnabledSubtasks(ISubtaskSynchronizationService subtasksSynchronizer, ITfsService tfsService)
        {
            this.subtasksSynchronizer = subtasksSynchronizer;
            this.tfsService = tfsService;
        }

        /// <summary>
        /// Drops a JIRA subtask whose parent's issue type maps to -skip- in TFS; non-subtasks
        /// always pass.
        /// </summary>
        public bool ParentInSyncedProjectForSubtasks(JToken issue, SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            if (issue["fields"]["issuetype"]["subtask"].Value<bool>())
            {
                //No need to check if the subtask type is mapped, since we already made this check
                //Before. We don't know the parent since it's the child that points the parent in JIRA
                var parent = subtasksSynchronizer.GetParentIfMappedAsSubtask(issue, context.SyncProfile);
                // Exact match on -skip-, unlike the substring checks in SkipIssues and
                // TfsSubtaskFilter.
                if (tfsService.GetIssueMappedType(context, parent, cancellationToken).Equals("-skip-"))
                {
                    var message = $"Issue {issue["key"]} was skipped because its parent {parent["key"]} is of type {parent["fields"]["issuetype"]["name"]} and is not mapped.";
                    Log.Info(message);
                    return false;
                }
            }

            return true;
        }
    }
}
