/*
 * Relates item links to TFS relations, by finding a link's index among an item's relations or by
 * listing an item's relations as TFS relation objects.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Rest.Models.Links;

namespace synchronizer.Mapping
{
    public interface IRelationHelper
    {
        /// <summary>
        /// The result is a nullable int, so null can report that no matching relation index was
        /// found.
        /// </summary>
        Task<int?> GetRelationIndex(int itemId, IItemsLink link, CancellationToken cancellationToken);

        IEnumerable<TfsWorkItemRelation> GetTfsWorkItemRelations(IItem item);
    }
}
