/*
 * Runs one synchronization pass by delegating to a Jira-to-TFS cycle and a TFS-to-Jira cycle, both
 * built once in the constructor from the same services. Which cycles run is read from the
 * profile's direction flags on every call, and the forced-sync state is cleared when the pass
 * ends.
 */
using System.Threading;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class SingleSynchronizationCycle
    {
        readonly SynchronizationService synchronizationService;
        readonly JiraSingleSynchronizationCycle jiraSingleSynchronizationCycle;
        readonly TfsSingleSynchronizationCycle tfsSingleSynchronizationCycle;

        public SingleSynchronizationCycle(SynchronizationContext context, SynchronizationService synchronizationService, ITfsService tfsService,
            IJiraService jiraService, IFilterService filterService, ISyncProfileService profileService, ICommentSynchronizationService commentsSynchronizer,
            ISubtaskSynchronizationService subtasksSynchronizer)
        {
            // Only the Jira-side cycle receives the subtask synchronizer.
            jiraSingleSynchronizationCycle = new JiraSingleSynchronizationCycle(context, synchronizationService, tfsService, jiraService, filterService, profileService,
                commentsSynchronizer, subtasksSynchronizer);
            tfsSingleSynchronizationCycle = new TfsSingleSynchronizationCycle(context, synchronizationService, tfsService, jiraService, filterService, profileService,
                commentsSynchronizer);
            this.synchronizationService = synchronizationService;
        }

        public void Synchronize(SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                // SyncDirection is tested bitwise. With both flags set, Jira-to-TFS runs first and
                // TFS-to-Jira second; with neither flag set, no cycle runs.
                if ((context.SyncProfile.SyncDirection & SyncDirection.JiraToTfs) != 0)
                {
                    jiraSingleSynchronizationCycle.Synchronize(cancellationToken, context);
                }

                if ((context.SyncProfile.SyncDirection & SyncDirection.TfsToJira) != 0)
                {
                    // Synchronize from TFS to Jira
                    tfsSingleSynchronizationCycle.Synchronize(context, cancellationToken);
                }
            }
            finally
            {
                // Runs even when a cycle throws or is cancelled, and also when no cycle ran at
                // all.
                synchronizationService.ClearForcedSync();
            }
        }
    }
}
