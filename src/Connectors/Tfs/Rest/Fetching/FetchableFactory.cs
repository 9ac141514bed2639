/*
 * Builds fetchable items on a given connection: a TfsRestItem for an item id, or a
 * TfsRestEmptyItem for a type name and project id, both returned as IItem.
 */
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs.Rest.Models;

namespace synchronizer.Connectors.Tfs.Rest.Fetching
{
    public class FetchableFactory: IFetchableFactory
    {
        public IItem CreateFetchableItem(int itemId, SafeVssConnection safeVssConnection)
        {
            return new TfsRestItem(itemId, safeVssConnection);
        }

        public IItem CreateFetchableEmptyItem(string typeName, string projectId, SafeVssConnection safeVssConnection)
        {
            return new TfsRestEmptyItem(typeName, projectId, safeVssConnection);
        }
    }
}
