/*
 * Lets a work item/issue pair continue only when the synchronization service decides that its
 * change should flow from TFS to Jira.
 */
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class WorkItemDirectionOfSynchronization
    {
        public WorkItemDirectionOfSynchronization(SynchronizationService synchronizationService)
        {
            this.synchronizationService = synchronizationService;
        }

        private readonly SynchronizationService synchronizationService;

        public bool NewerInTfs(IssueWorkItemPair pair, SynchronizationContext context)
        {
            try
            {
                // A pair with a null or empty issue key continues without the service being asked.
                if (string.IsNullOrEmpty(pair.IssueKey))
                {
                    return true;
                }
                // The pair's forced-synchronization flag is passed on. Any other result, such as
                // JiraToTfs, drops the pair.
                return synchronizationService.GetSynchronizationDirection(pair.Issue, pair.TfsWorkItem, context, pair.IsMarkedForForcedSynchronization) == SynchronizationDirection.TfsToJira;
            }
            catch (SynchronizationException ex)
            {
                // Service errors are rethrown with the pair attached, so the failure is logged
                // against that pair.
                throw new SyncPairSynchronizationException(pair, ex);
            }
        }
    }
}
