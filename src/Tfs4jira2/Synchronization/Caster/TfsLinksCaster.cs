/*
 * Translates between links stored on a TFS work item and ItemsLink models that carry a Jira link
 * type, using the link-type mappings of the profile's first linking configuration. Reading builds
 * one model per mapped TFS link, with the backward end given before the forward end. Adding and
 * removing convert models back through GetWorkItemsLink, which chooses the end opposite the
 * current work item. Links whose TFS type has no mapping are left out when reading.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Tfs4jira2.Synchronization.Model;


namespace synchronizer.Tfs4jira2.Synchronization.Caster
{
    public class TfsLinksCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsLinksCaster));

        private readonly SynchronizationProfile synchronizationProfile;

        public TfsLinksCaster(SynchronizationProfile synchronizationProfile) {
            this.synchronizationProfile = synchronizationProfile;
        }

        public virtual IList<ItemsLink> GetWorkItemLinks(IItem workItem)
        {
            List<ItemsLink> itemsLinks = new List<ItemsLink>();

            int workItemId = workItem.Id;
            // Direction is normalised per link; for example, item 7 holding a reversed link to
            // item 9 gives backward end 9 and forward end 7.
            foreach (IItemsLink tfsLink in workItem.ItemsLinkCollection.ItemsLinks)
            {
                bool direction = !tfsLink.IsReversedDirection;
                int backwardEndWorkItemId = (direction)
                    ? workItemId
                    : tfsLink.DestinationItemId;
                int forwardEndWorkItemId = (direction)
                    ? tfsLink.DestinationItemId
                    : workItemId;
                Option<ItemsLinkTypesMapping> linksMapping = GetLinkTypesMappingByTfsLinkType(tfsLink.LinkType);
                
                // Select maps only a found mapping, so an unmapped link type leaves
                // itemsLinkOption empty and nothing is added.
                Option<ItemsLink> itemsLinkOption = linksMapping.Select(linkTypesMapping => CreateItemsLinkModel(linkTypesMapping, backwardEndWorkItemId, forwardEndWorkItemId));
                
                itemsLinkOption.IfSome(itemsLink =>
                {
                    itemsLinks.Add(itemsLink);
                });
            }

            return itemsLinks;
        }

        /// <summary>
        /// Converts each model and appends it to the work item's link collection. A model that
        /// fails conversion throws and stops the loop, leaving links added before it in place.
        /// </summary>
        public virtual IItem AddWorkItemLinks(IItem workItem, IList<ItemsLink> itemsLinks, SynchronizationDirection synchronizationDirection)
        {
            foreach (ItemsLink itemsLink in itemsLinks)
            {
                IItemsLink tfsItemsLink = GetWorkItemsLink(itemsLink, workItem.Id);

                if (SynchronizationDirection.JiraToTfs == synchronizationDirection && itemsLink.IsLinkDirectionInverted)
                {
                    // if TFS link type is inverted, swap earlier set link direction to ensure that it'll be pushed
                    tfsItemsLink.IsReversedDirection = !tfsItemsLink.IsReversedDirection;
                }

                workItem.ItemsLinkCollection.Add(tfsItemsLink);
            }

            return workItem;
        }
        
        /// <summary>
        /// Each model is converted for the current item, then removed in both orientations, so the
        /// stored orientation does not have to be known.
        /// </summary>
        public virtual IItem RemoveWorkItemLinks(IItem workItem, IList<ItemsLink> itemsLinksToRemove)
        {
            int currentTfsWorkItemId = workItem.Id;

            // remove old links
            foreach (ItemsLink itemsLink in itemsLinksToRemove)
            {
                Log.Debug($"Trying to remove link {itemsLink} from work item #{workItem.Id}");
                IItemsLink linkInTfsFormat = GetWorkItemsLink(itemsLink, currentTfsWorkItemId);
                workItem.ItemsLinkCollection.Remove(linkInTfsFormat);

                // try to swap direction - perhaps it's defined is reversed.
                linkInTfsFormat.IsReversedDirection = !linkInTfsFormat.IsReversedDirection;
                workItem.ItemsLinkCollection.Remove(linkInTfsFormat);
            }
            
            return workItem;
        }
        
        /// <summary>
        /// Builds the TFS-side link seen from currentWorkItemId. For a model with ends 10 and 20,
        /// item 10 gets destination 20, not reversed, and item 20 gets destination 10, reversed.
        /// Missing ids or an empty link type throw SynchronizationException.
        /// </summary>
        private IItemsLink GetWorkItemsLink(
            ItemsLink itemsLink, int currentWorkItemId)
        {
            if (itemsLink.TfsWorkItem1Id.IsNone || itemsLink.TfsWorkItem2Id.IsNone)
            {
                throw new SynchronizationException($"Cannot create TfsWorkItemsLink from {itemsLink}, because at least one work item id is missing");
            }

            if (string.IsNullOrEmpty(itemsLink.TfsLinkType))
            {
                throw new SynchronizationException($"Cannot create TfsWorkItemsLink from {itemsLink}, because TFS link type is not present");
            }

            string linkType = itemsLink.TfsLinkType;
            bool forward = IsLinkForward(itemsLink, currentWorkItemId);
            return new WorkItemsLink(
                (forward) ? itemsLink.TfsWorkItem2Id.ValueUnsafe() : itemsLink.TfsWorkItem1Id.ValueUnsafe(),
                linkType,
                !forward);
        }
        
        private ItemsLink CreateItemsLinkModel(
            ItemsLinkTypesMapping linkTypesMapping, int backwardEndWorkItemId,
            int forwardEndWorkItemId)
        {
            int jiraLinkType = linkTypesMapping.JiraLinkType;
            string tfsLinkType = linkTypesMapping.TfsLinkType;

            return new ItemsLink(jiraLinkType, backwardEndWorkItemId, forwardEndWorkItemId, tfsLinkType, linkTypesMapping.IsLinkDirectionInverted);
        }
        
        private Option<ItemsLinkTypesMapping> GetLinkTypesMappingByTfsLinkType(string tfsLinkType)
        {
            // Only the first linking configuration is consulted. No configuration, or no mapping
            // with an ordinally equal TFS type, gives null, which converts to None; the first
            // matching mapping wins.
            var linksMapping = synchronizationProfile.ItemsLinkingConfigurations.FirstOrDefault()?
                    .LinkTypesMappings
                    .FirstOrDefault(linkTypesMapping => linkTypesMapping.TfsLinkType.Equals(tfsLinkType));

            return linksMapping;
        }
        
        /// <summary>
        /// TfsWorkItem1Id is checked first, so a link whose two ids are equal counts as forward. An
        /// item matching neither id throws.
        /// </summary>
        private bool IsLinkForward(ItemsLink itemsLink, int currentWorkItemId)
        {
            if (Option<int>.Some(currentWorkItemId).Equals(itemsLink.TfsWorkItem1Id))
            {
                return true;
            }

            if (Option<int>.Some(currentWorkItemId).Equals(itemsLink.TfsWorkItem2Id))
            {
                return false;
            }
            
            throw new SynchronizationException($"Cannot say if link {itemsLink} is forward or backward," +
                                               $" because the link is not related to given work item (#{currentWorkItemId})");
        }
        
    }
}
