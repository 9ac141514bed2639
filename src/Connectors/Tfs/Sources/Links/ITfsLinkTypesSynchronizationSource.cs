/*
 * Adds a check of whether a link type, given by its reference name, has network topology.
 */
using System.Threading;

namespace synchronizer.Connectors.Tfs.Sources.Links
{
    public interface ITfsLinkTypesSynchronizationSource : ITfsLinkTypesSource
    {
        bool DoesLinkTypeHasNetworkTopology(string referenceName, CancellationToken cancellationToken);
    }
}
