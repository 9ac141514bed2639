/*
 * Builds SingleSynchronizationCycle objects from a fixed set of services injected once. Because
 * the constructor rejects any null collaborator, every cycle that Create returns gets the same
 * non-null service instances along with the context passed in. A new cycle is made per call, while
 * the services are shared across all cycles.
 */
using System;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;
#pragma warning disable 1591

namespace synchronizer.Services
{
    public class SingleSynchronizationCycleFactory : ISingleSynchronizationCycleFactory
    {
        /// <summary>
        /// Held as the concrete SynchronizationService class rather than an interface, and passed
        /// on to each cycle in that form.
        /// </summary>
        private readonly SynchronizationService synchronizationService;
        private readonly ITfsService tfsService;
        private readonly IJiraService jiraService;
        private readonly IFilterService filterService;
        private readonly ISyncProfileService profileService;
        private readonly ICommentSynchronizationService commentsSynchronizer;
        private readonly ISubtaskSynchronizationService subtaskSynchronizer;

        public SingleSynchronizationCycleFactory(SynchronizationService synchronizationService,
            ITfsService tfsService,
            IJiraService jiraService,
            IFilterService filterService,
            ISyncProfileService profileService,
            ICommentSynchronizationService commentsSynchronizer,
            ISubtaskSynchronizationService subtaskSynchronizer)
        {
            // Each guard names the offending parameter, so a missing dependency fails when the
            // factory is built rather than when a cycle runs.
            if (synchronizationService == null)
            {
                throw new ArgumentNullException(nameof(synchronizationService));
            }
            if (tfsService == null)
            {
                throw new ArgumentNullException(nameof(tfsService));
            }
            if (jiraService == null)
            {
                throw new ArgumentNullException(nameof(jiraService));
            }
            if (filterService == null)
            {
                throw new ArgumentNullException(nameof(filterService));
            }
            if (profileService == null)
            {
                throw new ArgumentNullException(nameof(profileService));
            }
            if (commentsSynchronizer == null)
            {
                throw new ArgumentNullException(nameof(commentsSynchronizer));
            }
            if (subtaskSynchronizer == null)
            {
                throw new ArgumentNullException(nameof(subtaskSynchronizer));
            }

            this.synchronizationService = synchronizationService;
            this.tfsService = tfsService;
            this.jiraService = jiraService;
            this.filterService = filterService;
            this.profileService = profileService;
            this.commentsSynchronizer = commentsSynchronizer;
            this.subtaskSynchronizer = subtaskSynchronizer;
        }

        public SingleSynchronizationCycle Create(SynchronizationContext context)
        {
            // The context is not checked for null here; it goes straight to the cycle along with
            // the stored services, in the order the cycle's constructor takes them.
            return new SingleSynchronizationCycle(context,
                synchronizationService,
                tfsService,
                jiraService,
                filterService,
                profileService,
                commentsSynchronizer,
                subtaskSynchronizer);
        }
    }
}
