/*
 * Builds a SingleSynchronizationCycle from a SynchronizationContext supplied by the caller.
 */
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;

namespace synchronizer.Services
{
    public interface ISingleSynchronizationCycleFactory
    {
        SingleSynchronizationCycle Create(SynchronizationContext context);
    }
}
