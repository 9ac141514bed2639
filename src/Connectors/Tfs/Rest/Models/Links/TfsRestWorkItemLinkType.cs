/*
 * Builds one work item link type from the group of relation types that share a reference name. The
 * reference name comes from the first entry. The end names come either from the single
 * network-topology entry or from the forward and reverse entries of a directional group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using synchronizer.Connectors.Tfs.Models.Links;

namespace synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsRestWorkItemLinkType : ITfsWorkItemLinkType
    {
        public string ReferenceName { get; }
        public string ReversedEndName { get; private set; }
        public string ForwardEndName { get; private set; }

        public TfsRestWorkItemLinkType(IEnumerable<TfsWorkItemRelationType> relationTypeGroup)
        {
            if (relationTypeGroup == null)
            {
                throw new ArgumentNullException(nameof(relationTypeGroup));
            }

            // The group is materialized once so it can be counted and read from the start again;
            // an empty group makes First throw InvalidOperationException.
            ICollection<TfsWorkItemRelationType> tfsWorkItemRelationTypes = relationTypeGroup.ToList();

            TfsWorkItemRelationType workItemRelationType = tfsWorkItemRelationTypes.First();
            ReferenceName = workItemRelationType.ReferenceName;
            SetupEndNamesForRelation(tfsWorkItemRelationTypes);
        }

        private void SetupEndNamesForRelation([NotNull] ICollection<TfsWorkItemRelationType> tfsWorkItemRelationTypes)
        {
            // Topology is judged from the first entry alone.
            if (tfsWorkItemRelationTypes.First().HasNetworkTopology)
            {
                SetupEndNamesForNetworkTopologyLinkType(tfsWorkItemRelationTypes);
            }
            else
            {
                SetupEndNamesForDirectionalLinkType(tfsWorkItemRelationTypes);
            }
        }

        private void SetupEndNamesForNetworkTopologyLinkType([NotNull] ICollection<TfsWorkItemRelationType> tfsWorkItemRelationTypes)
        {
            if(tfsWorkItemRelationTypes.Count > 1)
            {
                throw new InvalidOperationException(
                    $"Relation with network topology supposed to be single, but found {tfsWorkItemRelationTypes.Count}.");
            }
            // The one entry supplies both end names, so ForwardEndName and ReversedEndName are
            // equal.
            ForwardEndName = ReversedEndName = tfsWorkItemRelationTypes.First().EndName;
        }

        private void SetupEndNamesForDirectionalLinkType([NotNull] IEnumerable<TfsWorkItemRelationType> tfsWorkItemRelationTypes)
        {
            // Later entries overwrite earlier ones of the same direction. With forward end A and
            // reverse end B, ForwardEndName is A and ReversedEndName is B, and a missing direction
            // leaves its name null.
            foreach (TfsWorkItemRelationType workItemRelationType in tfsWorkItemRelationTypes)
            {
                if (workItemRelationType.IsForward)
                {
                    ForwardEndName = workItemRelationType.EndName;
                }
                else
                {
                    ReversedEndName = workItemRelationType.EndName;
                }
            }
        }
    }
}
