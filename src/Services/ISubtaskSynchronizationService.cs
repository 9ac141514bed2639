/*
 * Handles the parent and subtask links between work items and Jira issues. It looks up the parent
 * of an item mapped as a subtask, on either the IItem or the JToken side, and links an item to a
 * parent or unlinks it. The IItem lookups are asynchronous and cancellable, while the JToken
 * lookup is synchronous and works from a SyncProfile.
 */
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization;
using System.Threading;
using System.Threading.Tasks;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    public interface ISubtaskSynchronizationService
    {
        /// <summary>
        /// GetParentWorkItemWithoutSingleLevelCheck is documented to follow this call because it
        /// shares this call's exception handling.
        /// </summary>
        Task<IItem> GetParentIfMappedAsSubtask(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);

        JToken GetParentIfMappedAsSubtask(JToken subtask, SyncProfile syncProfile);

        void LinkToParent(IItem workItem, IItem parentWorkItem, SynchronizationContext context, CancellationToken cancellationToken);

        void UnlinkFromParent(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);

        /// <summary>
        /// Should be used only after GetParentIfMappedAsSubtask(IItem workItem,...), because exception handling code is the same.
        /// </summary>
        /// <param name="workItem"></param>
        /// <param name="context"></param>
        /// <param name="cancellationToken"></param>
        Task<IItem> GetParentWorkItemWithoutSingleLevelCheck(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);
    }
}
