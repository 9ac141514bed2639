/*
 * Decides whether a pair should be pushed from Jira to TFS, deferring to SynchronizationService
 * when both sides exist and rewrapping its SynchronizationException with the pair.
 */
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class IssueDirectionOfSynchronization
    {
        private readonly SynchronizationService synchronizationService;

        public IssueDirectionOfSynchronization(SynchronizationService synchronizationService)
        {
            this.synchronizationService = synchronizationService;
        }

        public bool NewerInJira(IssueWorkItemPair pair, SynchronizationContext context)
        {
            try
            {
                // No linked work item means there is nothing to compare against, so the pair
                // passes and SynchronizeToTfs later creates the work item.
                if (string.IsNullOrEmpty(pair.WorkItemId))
                {
                    return true;
                }

                // Any other verdict, such as TfsToJira, drops the pair from this pass.
                return synchronizationService.GetSynchronizationDirection(pair.Issue, pair.TfsWorkItem, context,
                           pair.IsMarkedForForcedSynchronization) ==
                       SynchronizationDirection.JiraToTfs;
            }
            catch (SynchronizationException e)
            {
                throw new SyncPairSynchronizationException(pair, e);
            }
        }
    }
}
