/*
 * The write side of a connector. It creates comments on an item, saves an item and deletes one by
 * id, and every call returns a task and takes a cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Connectors.Generic.Sinks
{
    public interface IItemsSink : IDisposable
    {
        /// <summary>
        /// Returns a sequence of CreateCommentResult values for the comments created on the item.
        /// </summary>
        Task<IEnumerable<CreateCommentResult>> CreateComments(IItem item, SynchronizationContext context, CancellationToken cancellationToken);

        /// <summary>
        /// saveMode defaults to null, so callers may leave it out.
        /// </summary>
        Task Save(IItem item, CancellationToken cancellationToken, string saveMode = null);

        Task Delete(int itemId, CancellationToken cancellationToken);
    }
}
