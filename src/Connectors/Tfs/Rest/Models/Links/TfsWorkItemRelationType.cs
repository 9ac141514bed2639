/*
 * Describes one work item link type, built either from the server's WorkItemRelationType or from
 * explicit values, with the direction suffix stripped from the reference name. IsSubtaskLinkType
 * and HasNetworkTopology classify the type by its flags and topology string.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using System;

namespace synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsWorkItemRelationType
    {
        public const string LINK_TREE_TYPE_TOPOLOGY = "tree";
        private const string LINK_NETWORK_TYPE_TOPOLOGY = "network";

        private bool IsEnabled { get; }
        private bool IsAcyclic { get; }
        private bool IsDirectional { get; }
        private string TopologyType { get; }
        public string ReferenceName { get; }
        public string EndName { get; }
        public bool IsForward { get; }

        /// <summary>
        /// True only for an enabled, acyclic, directional type with topology "tree".
        /// </summary>
        public bool IsSubtaskLinkType => IsEnabled && IsAcyclic && IsDirectional && LINK_TREE_TYPE_TOPOLOGY.Equals(TopologyType);

        public bool HasNetworkTopology => LINK_NETWORK_TYPE_TOPOLOGY.Equals(TopologyType);

        public TfsWorkItemRelationType(string referenceName, string endName, bool isForward, string topologyType)
        {
            ReferenceName = referenceName;
            EndName = endName;
            IsForward = isForward;
            TopologyType = topologyType;
            // This constructor sets all three flags true, so IsSubtaskLinkType depends only on
            // topologyType here.
            IsEnabled = true;
            IsAcyclic = true;
            IsDirectional = true;
        }

        public TfsWorkItemRelationType(WorkItemRelationType relationType)
        {
            // Convert.ToBoolean turns a null attribute into false and parses "True" or "False"
            // strings; a non-directional type keeps IsForward false and its full reference name.
            IsDirectional = Convert.ToBoolean(relationType.Attributes["directional"]);
            if (IsDirectional)
            {
                IsForward = Convert.ToBoolean(relationType.Attributes["isForward"]);
                // Example: a forward "System.LinkTypes.Hierarchy-Forward" becomes
                // "System.LinkTypes.Hierarchy".
                ReferenceName = IsForward ? relationType.ReferenceName.Replace("-Forward", string.Empty) : relationType.ReferenceName.Replace("-Reverse", string.Empty);
            }
            else
            {
                ReferenceName = relationType.ReferenceName;
            }

            EndName = relationType.Name;
            IsEnabled = Convert.ToBoolean(relationType.Attributes["enabled"]);
            IsAcyclic = Convert.ToBoolean(relationType.Attributes["acyclic"]);
            TopologyType = Convert.ToString(relationType.Attributes["topology"]);
        }
    }
}
