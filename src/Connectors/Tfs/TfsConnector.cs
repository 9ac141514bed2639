using synchronizer.Connectors.Generic;
using synchronizer.Connectors.Generic.Sinks;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Connectors.Tfs.Sources.Links;
using synchronizer.Connectors.Tfs.Sources.Users;
using synchronizer.Domain.Entity;

namespace synchronizer.Connectors.Tfs
{
    /// <summary>
    /// A connector that also exposes link-type lookups.
    /// </summary>
    public interface TfsConnector : IConnector
    {
        ITfsLinkTypesSynchronizationSource GetLinkTypesSource();
    }
}
