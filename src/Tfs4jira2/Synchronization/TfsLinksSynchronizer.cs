/*
 * Applies merged link changes to a TFS work item. It removes and adds links through
 * TfsLinksCaster, saves the item through the context's TFS items sink, then records the same
 * removals and additions in the known-links store. The store is updated only after the save
 * returns, so a save that throws leaves the recorded links unchanged.
 */
using log4net;
using Microsoft.VisualStudio.Services.WebApi;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Tfs4jira2.Synchronization.Mergerer;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class TfsLinksSynchronizer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LinksSynchronizer));

        private readonly KnownItemsLinksService knownItemsLinksService;
        private readonly TfsLinksCaster tfsLinksCaster;
        private readonly SynchronizationProfile synchronizationProfile;

        /// <summary>
        /// Leaves all three dependencies null, so UpdateWorkItemLinks throws unless a subclass
        /// overrides it.
        /// </summary>
        public TfsLinksSynchronizer()
        {
        }

        public TfsLinksSynchronizer(KnownItemsLinksService knownItemsLinksService, TfsLinksCaster tfsLinksCaster, SynchronizationProfile synchronizationProfile)
        {
            this.knownItemsLinksService = knownItemsLinksService;
            this.tfsLinksCaster = tfsLinksCaster;
            this.synchronizationProfile = synchronizationProfile;
        }

        public virtual void UpdateWorkItemLinks(IItem tfsWorkItem, ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks,
            SynchronizationDirection synchronizationDirection, SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
        {
            Log.Debug($"Trying to update work item #{tfsWorkItem.Id} links");
            // Removal runs before addition. Each call returns the item to use next, so the
            // reassigned tfsWorkItem carries both changes into Save.
            tfsWorkItem = tfsLinksCaster.RemoveWorkItemLinks(tfsWorkItem, mergedItemsLinks.ItemsLinksToRemoveFromTfs);
            tfsWorkItem = tfsLinksCaster.AddWorkItemLinks(tfsWorkItem, mergedItemsLinks.ItemsLinksToCreateInTfs, synchronizationDirection);
            // SyncResult blocks until the asynchronous save completes.
            context.TfsConnector.GetItemsSink().Save(tfsWorkItem, cancellationToken).SyncResult();
            knownItemsLinksService.RemoveItemsLinksFromDbByTfsPart(mergedItemsLinks.ItemsLinksToRemoveFromTfs, synchronizationProfile);
            knownItemsLinksService.AddItemsLinksIntoDb(mergedItemsLinks.ItemsLinksToCreateInTfs, synchronizationProfile);
            Log.Info($"Links of work item #{tfsWorkItem.Id} updated");
        }
    }
}
