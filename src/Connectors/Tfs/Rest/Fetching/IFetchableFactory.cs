/*
 * Creates IItem instances bound to a connection, either for an existing item id or as an empty
 * item of a given type in a project.
 */
using synchronizer.Connectors.Generic.Models;

namespace synchronizer.Connectors.Tfs.Rest.Fetching
{
    public interface IFetchableFactory
    {
        IItem CreateFetchableItem(int itemId, SafeVssConnection safeVssConnection);
        IItem CreateFetchableEmptyItem(string typeName, string projectId, SafeVssConnection safeVssConnection);
    }
}
