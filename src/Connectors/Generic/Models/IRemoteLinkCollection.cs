/*
 * An enumerable of remote links that grows one link at a time through Add, or takes in a whole
 * other collection through AddRange.
 */
using System.Collections.Generic;
using synchronizer.Tfs4jira2.Synchronization.RemoteLinks;

namespace synchronizer.Connectors.Generic.Models
{
    public interface IRemoteLinkCollection : IEnumerable<RemoteLink>
    {
        void Add(RemoteLink remoteLink);

        void AddRange(IRemoteLinkCollection linkCollection);
    }
}
