/*
 * Adapts IInitialSynchronizationService to the IInitialSynchronizer interface. The constructor
 * rejects a null service, and Synchronize forwards the context and cancellation token to
 * InitialSynchronize unchanged, with no handling of its own.
 */
using synchronizer.Tfs4jira2.Synchronization;
using System;
using System.Threading;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    public class InitialSynchronizer : IInitialSynchronizer
    {
        private readonly IInitialSynchronizationService initialSynchronizationService;

        public InitialSynchronizer(IInitialSynchronizationService initialSynchronizationService)
        {
            // Failing here stops Synchronize from hitting a null reference later.
            if (initialSynchronizationService == null)
            {
                throw new ArgumentNullException(nameof(initialSynchronizationService));
            }
            this.initialSynchronizationService = initialSynchronizationService;
        }

        public void Synchronize(SynchronizationContext context, CancellationToken cancellationToken)
        {
            initialSynchronizationService.InitialSynchronize(context, cancellationToken);
        }
    }
}
