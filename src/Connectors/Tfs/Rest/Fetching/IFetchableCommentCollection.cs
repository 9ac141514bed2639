using synchronizer.Connectors.Generic.Models.Comments;

namespace synchronizer.Connectors.Tfs.Rest.Fetching
{
    /// <summary>
    /// A comment collection that is read from the server by Fetch.
    /// </summary>
    public interface IFetchableCommentCollection : ICommentCollection, IFetchable
    {
    }
}
