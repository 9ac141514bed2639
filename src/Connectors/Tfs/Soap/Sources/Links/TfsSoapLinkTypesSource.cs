/*
 * Picks out the link types that can model subtasks. These are the active, non-circular,
 * directional link types with tree topology. Each one is wrapped as a TfsSoapWorkItemLinkType.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Soap.Models.Links;
using synchronizer.Connectors.Tfs.Sources.Links;

namespace synchronizer.Connectors.Tfs.Soap.Sources.Links
{
    public abstract class TfsSoapLinkTypesSource : ITfsLinkTypesSource
    {
        /// <summary>
        /// Assigned by the derived constructors, and it must be set before any query runs.
        /// </summary>
        protected WorkItemStore WorkItemStore;

        public IEnumerable<ITfsWorkItemLinkType> GetLinkTypesForSubtasks(CancellationToken cancellationToken)
        {
            return WorkItemStore.WorkItemLinkTypes.Where(type => type.IsActive && type.IsNonCircular && type.IsDirectional && type.LinkTopology == WorkItemLinkType.Topology.Tree).Select(type => new TfsSoapWorkItemLinkType(type));
        }
    }
}
