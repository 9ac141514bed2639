/*
 * Decides whether a single TFS work item survives the synchronization service's skip rules: the
 * item is passed as a one-element list and kept when anything comes back.
 */
using System.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Exceptions;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    internal class SkipWorkItems
    {
        private readonly SynchronizationService synchronizationService;

        public SkipWorkItems(SynchronizationService synchronizationService)
        {
            this.synchronizationService = synchronizationService;
        }

        public bool ShouldKeep(IItem wi, SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                var synchronization = synchronizationService.RemoveWorkitemsToSkip(new [] { wi }.ToList(), context, cancellationToken);
                return synchronization.Any();

            }
            catch (SynchronizationException ex)
            {
                // The failure is rethrown with the work item attached, so the error is attributed
                // to that item rather than to the whole pass.
                throw new WorkItemSynchronizationException(wi, ex);
            }
        }
    }
}
