using synchronizer.Connectors.Tfs.Models.Links;

namespace synchronizer.Connectors.Tfs.Rest.Fetching
{
    /// <summary>
    /// An items link collection that is read from the server by Fetch.
    /// </summary>
    public interface IFetchableItemsLinkCollection : IItemsLinkCollection, IFetchable
    {
    }
}
