using synchronizer.Connectors.Generic.Models;

namespace synchronizer.Connectors.Tfs.Rest.Fetching
{
    /// <summary>
    /// Item fields that are read from the server by Fetch.
    /// </summary>
    public interface IFetchableFields : IFields, IFetchable
    {
    }
}
