/*
 * Wraps a TFS work item relation type and derives its direction, whether it has network topology,
 * its end name, and its reference name without the direction suffix.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Tfs.Models;

namespace synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsWorkItemRelationType: ITfsWorkItemRelationType
    {
        public string ReferenceName { get; }
        public string EndName { get; }
        public bool IsForward { get; }
        public bool HasNetworkTopology { get; }

        public TfsWorkItemRelationType(WorkItemRelationType workItemRelationType)
        {
            // Any name that does not end in -Reverse counts as forward, including names with no
            // suffix.
            IsForward = !workItemRelationType.ReferenceName.EndsWith("-Reverse");
            // Attributes may be null or lack a topology key, and the value must equal the string
            // network exactly for the flag to be set.
            HasNetworkTopology = workItemRelationType.Attributes != null && 
                                 workItemRelationType.Attributes.ContainsKey("topology") && 
                                 "network".Equals(workItemRelationType.Attributes["topology"]);
            
            EndName = workItemRelationType.Name;
            // The suffix is cut only where present. For example,
            // "System.LinkTypes.Hierarchy-Forward" becomes "System.LinkTypes.Hierarchy", and a
            // Related type with no suffix keeps its name.
            var suffix = IsForward ? "-Forward" : "-Reverse";
            ReferenceName = workItemRelationType.ReferenceName.EndsWith(suffix)
                ? workItemRelationType.ReferenceName.Substring(0, workItemRelationType.ReferenceName.Length - suffix.Length)
                : workItemRelationType.ReferenceName;
        }
    }
}
