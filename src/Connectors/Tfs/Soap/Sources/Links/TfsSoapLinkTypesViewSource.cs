/*
 * Lists the link types offered for display. The constructor opens its own TFS connection from the
 * profile. The listing keeps directional and network link types and labels each one by its reverse
 * and forward end names. The subtask query comes from the base class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Tfs.Sources.Links;
using synchronizer.Domain;
using synchronizer.Models.Tfs;
using synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;

namespace synchronizer.Connectors.Tfs.Soap.Sources.Links
{
    public class TfsSoapLinkTypesViewSource : TfsSoapLinkTypesSource, ITfsLinkTypesViewSource
    {
        /// <summary>
        /// Connects during construction, so connection failures surface here. The profile's
        /// credentials and collection decide which store is read.
        /// </summary>
        public TfsSoapLinkTypesViewSource(SynchronizationProfile synchronizationProfile)
        {
            if (synchronizationProfile == null)
            {
                throw new ArgumentNullException("synchronizationProfile");
            }

            var tfsConnectionFactory = new TfsSoapConnectionFactory();
            var tfsConnection = tfsConnectionFactory.Create(synchronizationProfile.TfsCredentials);
            var workItemStoreWrapper = new TfsWorkItemStore(synchronizationProfile.TfsCollection, tfsConnection);
            this.WorkItemStore = workItemStoreWrapper.WorkItemStore;
        }

        public IEnumerable<TfsLinkTypeWithLabels> GetAvailableItemsLinkTypes(CancellationToken cancellationToken)
        {
            // Link types that are neither directional nor network topology are excluded.
            return this.WorkItemStore.WorkItemLinkTypes
                .Where(workItemLinkType => workItemLinkType.IsDirectional || workItemLinkType.LinkTopology == WorkItemLinkType.Topology.Network)
                .Select(workItemLinkType => new TfsLinkTypeWithLabels(workItemLinkType.ReferenceName, workItemLinkType.ReverseEnd.Name, workItemLinkType.ForwardEnd.Name));
        }
    }
}
