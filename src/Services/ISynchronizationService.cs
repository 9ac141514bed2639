using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Tfs4jira2.Synchronization;
using System;
using System.Collections.Generic;
using System.Threading;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    /// <summary>
    /// Runs synchronization of single items in either direction and keeps the forced-sync marks.
    /// </summary>
    public interface ISynchronizationService
    {
        /// <summary>
        /// Issue to work item; subtask pairs made on the way come back through createdPairs.
        /// </summary>
        IItem SynchronizeIssue(string issueKey, SynchronizationContext context, out List<Tuple<string, int>> createdPairs, CancellationToken cancellationToken);

        /// <summary>
        /// Work item to issue, returning the issue JSON.
        /// </summary>
        JToken SynchronizeWorkItem(string workItemId, SynchronizationContext context, out List<Tuple<string, int>> createdPairs, CancellationToken cancellationToken);

        /// <summary>
        /// Marks are kept per profile guid so one profile can be resynced without touching others.
        /// </summary>
        bool IsIssueMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey);

        bool IsWorkItemMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId);

        void MarkIssueForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey);

        void MarkWorkItemForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId);
        
        /// <summary>
        /// Records that a work item has already changed so that it can be handled in a later pass.
        /// </summary>
        void MarkWorkItemAsAlreadyChanged(Guid synchronizationProfileGuid, string workItemId);
        /// <summary>
        /// This method is run after all items to sync had been returned from Source, 
        /// which means no matter if there is filter or bidirectional sync support, the method will be called only once.
        /// 
        /// The reason is simple: workItems are being returned from IItemQueryService (Source) by batches, taking also revision number in mind.
        /// This means range of revision numbers must be merged into one batch, then filtered.
        /// 
        /// If we removed them on-by-one, there is a problem that other revisions of same TFS item might be filtered incorrectly.
        /// </summary>
        /// <param name="workitems"></param>
        /// <param name="context"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        IEnumerable<IItem> RemoveWorkitemsToSkip(IEnumerable<IItem> workitems, SynchronizationContext context, CancellationToken cancellationToken);

        /// <summary>
        /// Forced synchronization can be used to resync only specific <see cref="SyncProfile"/>.
        /// After a single initial synchronization is done, this method must be called, 
        /// otherwise it's left in the "modified" mode intentionally.
        /// </summary>
        void ClearForcedSync();
    }
}
