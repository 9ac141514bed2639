/*
 * Defines an item whose data is loaded asynchronously through Fetch, which takes a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace synchronizer.Connectors.Tfs.Rest.Fetching
{
    public interface IFetchable
    {
        Task Fetch(CancellationToken cancellationToken);
    }
}
