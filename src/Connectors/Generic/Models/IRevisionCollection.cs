using System.Collections.Generic;

namespace synchronizer.Connectors.Generic.Models
{
    /// <summary>
    /// The past revisions of one item, in the order the server gives them.
    /// </summary>
    public interface IRevisionCollection : IEnumerable<IRevision>
    {
    }
}
