/*
 * Snapshots a SOAP link type's reference name, both end names and whether its topology is Network,
 * taking all values once at construction.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Tfs.Models.Links;

namespace synchronizer.Connectors.Tfs.Soap.Models.Links
{
    public class TfsSoapWorkItemLinkType : ITfsWorkItemLinkType
    {
        public string ReferenceName { get; }

        public string ReversedEndName { get; }

        public string ForwardEndName { get; }

        public bool IsNetworkLinkType { get; }

        public TfsSoapWorkItemLinkType(WorkItemLinkType workItemLinkType)
        {
            ReferenceName = workItemLinkType.ReferenceName;
            ReversedEndName = workItemLinkType.ReverseEnd.Name;
            ForwardEndName = workItemLinkType.ForwardEnd.Name;
            // Any other topology gives false.
            IsNetworkLinkType = workItemLinkType.LinkTopology == WorkItemLinkType.Topology.Network;
        }
    }
}
