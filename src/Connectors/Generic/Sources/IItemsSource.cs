/*
 * The read side for items. It gets one item by id and creates a new item of a given type in a
 * project, both asynchronously, and returns whole sets of items synchronously.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using synchronizer.Connectors.Generic.Models;

namespace synchronizer.Connectors.Generic.Sources
{
    public interface IItemsSource
    {
        Task<IItem> GetItem(int itemId, CancellationToken cancellationToken);

        IEnumerable<IItem> GetWorkItemsToSync(CancellationToken cancellationToken);

        /// <summary>
        /// Returns IItem values, not integers.
        /// </summary>
        IEnumerable<IItem> GetAllWorkItemIds(CancellationToken cancellationToken);

        /// <summary>
        /// Takes an explicit array of ids to load.
        /// </summary>
        IEnumerable<IItem> GetWorkItemsForIds(int[] ids, CancellationToken cancellationToken);

        Task<IItem> CreateItem(string typeName, IProject project, CancellationToken cancellationToken);
    }
}
