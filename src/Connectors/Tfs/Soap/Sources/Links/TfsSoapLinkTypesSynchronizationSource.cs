/*
 * Adds a topology check by reference name on top of the shared subtask link-type query, using a
 * store that the caller passes in.
 */
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Tfs.Sources.Links;

namespace synchronizer.Connectors.Tfs.Soap.Sources.Links
{
    public class TfsSoapLinkTypesSynchronizationSource : TfsSoapLinkTypesSource, ITfsLinkTypesSynchronizationSource
    {
        public TfsSoapLinkTypesSynchronizationSource(WorkItemStore workItemStore)
        {
            this.WorkItemStore = workItemStore;
        }

        /// <summary>
        /// The name comparison is ordinal and case-sensitive. If no link type matches, First throws
        /// InvalidOperationException.
        /// </summary>
        public bool DoesLinkTypeHasNetworkTopology(string referenceName, CancellationToken cancellationToken)
        {
            return WorkItemStore.WorkItemLinkTypes.First(type => type.ReferenceName.Equals(referenceName)).LinkTopology == WorkItemLinkType.Topology.Network;
        }
    }
}
