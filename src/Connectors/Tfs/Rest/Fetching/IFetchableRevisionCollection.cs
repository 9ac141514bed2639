using synchronizer.Connectors.Generic.Models;

namespace synchronizer.Connectors.Tfs.Rest.Fetching
{
    /// <summary>
    /// A revision collection that is read from the server by Fetch.
    /// </summary>
    public interface IFetchableRevisionCollection : IRevisionCollection, IFetchable
    {
    }
}
