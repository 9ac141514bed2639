/*
 * Runs one periodic synchronization pass for a profile. It reports a start event, prunes the TFS
 * identity cache for the profile's collection, builds a fresh cycle from the factory and runs it.
 * It then reports a stop event with the elapsed time. The forced-sync state on the synchronization
 * service is cleared afterwards in every case, and the constructor checks that all four
 * collaborators are present.
 */
using log4net;
using synchronizer.Domain.Entity;
using synchronizer.Services.Analytics;
using synchronizer.Tfs4jira2.Synchronization;
using System;
using System.Reactive.PlatformServices;
using System.Threading;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using TfsIdentityCaster = synchronizer.Mapping.TfsIdentityCaster;

namespace synchronizer.Services
{
    public class PeriodicSynchronizer : IPeriodicSynchronizer
    {
        private readonly ISystemClock clock;
        private readonly IRealtimeSynchronizationAnalyticsService realtimeSynchronizationAnalyticsService;
        private readonly ISingleSynchronizationCycleFactory singleSynchronizationCycleFactory;
        private readonly ISynchronizationService synchronizationService;

        public PeriodicSynchronizer(
            ISystemClock clock,
            IRealtimeSynchronizationAnalyticsService realtimeSynchronizationAnalyticsService,
            ISingleSynchronizationCycleFactory singleSynchronizationCycleFactory,
            ISynchronizationService synchronizationService)
        {
            if (clock == null)
            {
                throw new ArgumentNullException(nameof(clock));
            }
            if (realtimeSynchronizationAnalyticsService == null)
            {
                throw new ArgumentNullException(nameof(realtimeSynchronizationAnalyticsService));
            }
            if (singleSynchronizationCycleFactory == null)
            {
                throw new ArgumentNullException(nameof(singleSynchronizationCycleFactory));
            }
            if (synchronizationService == null)
            {
                throw new ArgumentNullException(nameof(synchronizationService));
            }

            this.clock = clock;
            this.realtimeSynchronizationAnalyticsService = realtimeSynchronizationAnalyticsService;
            this.singleSynchronizationCycleFactory = singleSynchronizationCycleFactory;
            this.synchronizationService = synchronizationService;
        }

        public void Synchronize(SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                // Time comes only from the injected clock, so the reported duration follows
                // whatever ISystemClock is supplied.
                DateTime startTimestamp = clock.UtcNow.DateTime;

                realtimeSynchronizationAnalyticsService.SendSynchronizationStartedEventWithVersionsData(context.SyncProfile);

                // Runs before the cycle is created and passes a one-hour span to the cache's prune
                // for this profile's TFS collection.
                PruneCache(context.SyncProfile);

                var cycle = this.singleSynchronizationCycleFactory.Create(context);
                cycle.Synchronize(context, cancellationToken);

                var synchronizationDuration = clock.UtcNow.DateTime.Subtract(startTimestamp);
                // Reached only when the cycle returns normally; an exception from any earlier step
                // skips the stopped event but still reaches the finally block.
                realtimeSynchronizationAnalyticsService.SendSynchronizationStoppedEvent(synchronizationDuration);
            }
            finally
            {
                // Placed in finally so the forced-sync state is cleared even when the start event,
                // the pruning or the cycle throws.
                synchronizationService.ClearForcedSync();
            }
        }

        private static void PruneCache(SyncProfile syncProfile)
        {
            TfsIdentityCaster.Cache.prune(syncProfile.TfsCollection, TimeSpan.FromHours(1));
        }
    }
}
