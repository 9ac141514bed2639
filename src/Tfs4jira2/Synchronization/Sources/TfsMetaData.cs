/*
 * Answers metadata questions from the TFS work item store of a synchronization profile: which link
 * types can be offered, whether a type uses network topology, and whether a work item has a field.
 * The store is opened in the profile constructor. The parameterless constructor leaves it unset,
 * so these queries then have no store to read.
 */
namespace synchronizer.Tfs4jira2.Synchronization.Sources
{
    using Domain;
    using LanguageExt;
    using System.Collections.Generic;
    using System.Linq;
    using TfsWorkItemTracking = synchronizer.Models.Tfs.TfsWorkItem;
    using WorkItemStore = Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemStore;

    public class TfsMetaData
    {
        private readonly WorkItemStore workItemStore;

        public TfsMetaData()
        {
        }

        public TfsMetaData(SynchronizationProfile synchronizationProfile)
        {
            workItemStore = new Tfs.TfsWorkItemStore(synchronizationProfile).WorkItemStore;
        }

        /// <summary>
        /// Only directional types and network-topology types are listed. LabelA is the reverse
        /// end's name and LabelB is the forward end's name, with the reference name as the key.
        /// </summary>
        public IList<TfsSource.TfsLinkTypeWithLabels> GetAvailableItemsLinkTypes()
        {
            return workItemStore.WorkItemLinkTypes
                .Where(workItemLinkType => workItemLinkType.IsDirectional || workItemLinkType.LinkTopology == Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemLinkType.Topology.Network)
                .Select(workItemLinkType => new TfsSource.TfsLinkTypeWithLabels
                {
                    TfsLinkType = workItemLinkType.ReferenceName,
                    LabelA = workItemLinkType.ReverseEnd.Name,
                    LabelB = workItemLinkType.ForwardEnd.Name
                })
                .ToList();
        }

        public bool IsNetworkLinkType(string linkTypeName)
        {
            // The result is true only when exactly one link type both has this reference name and
            // uses network topology. A name that is missing, or that belongs to a non-network
            // type, gives false.
            return workItemStore.WorkItemLinkTypes.Count(linkType => linkType.ReferenceName == linkTypeName && linkType.LinkTopology == Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemLinkType.Topology.Network) == 1;
        }

        public bool WorkItemCanContainField(string tfsField, TfsWorkItemTracking workItem)
        {
            // Matches field reference names exactly, ignoring display names. For example,
            // "System.Title" matches but "Title" does not.
            return workItem.Fields.Cast<Microsoft.TeamFoundation.WorkItemTracking.Client.Field>().Exists(field => field.ReferenceName.Equals(tfsField));
        }
    }
}
