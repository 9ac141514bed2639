/*
 * Single entry point that runs a synchronization for a SynchronizationContext and can be stopped
 * through its CancellationToken.
 */
using System.Threading;
using synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    public interface ISynchronize
    {
        void Synchronize(SynchronizationContext context, CancellationToken cancellationToken);
    }
}
