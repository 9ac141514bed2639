/*
 * Compares the links of one Jira issue with the links of its paired TFS work item and sorts the
 * unmatched ones into four lists: links to create in Jira, links to create in TFS, links to remove
 * from Jira and links to remove from TFS. Merge runs the Jira-side search first and then the
 * TFS-side search. Each search enriches a link with the other system's identifiers, skips links
 * with an unsynchronized end, and looks for an equal link on the other side. Each fully
 * synchronized link is passed to the known-links service together with its counterpart, if any.
 * For an unmatched link, that service's known/unknown answer and the merge direction together
 * decide between creating the missing copy and removing the remaining one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using LanguageExt;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Synchronization.Enricher;
using synchronizer.Tfs4jira2.Synchronization.Model;
using static LanguageExt.Prelude;

namespace synchronizer.Tfs4jira2.Synchronization.Mergerer
{
    public class ItemsLinksMergerer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ItemsLinksMergerer));

        private readonly KnownItemsLinksService knownItemsLinksService;
        private readonly SynchronizationProfile synchronizationProfile;
        private readonly ItemsLinkEnricher itemsLinkEnricher;

        /// <summary>
        /// With this constructor the three dependencies stay null; Merge is virtual, so a
        /// substitute can override it without touching them.
        /// </summary>
        public ItemsLinksMergerer()
        {
            // Needed to mock
        }

        public ItemsLinksMergerer(KnownItemsLinksService knownItemsLinksService, SynchronizationProfile synchronizationProfile, ItemsLinkEnricher itemsLinkEnricher)
        {
            this.knownItemsLinksService = knownItemsLinksService;
            this.synchronizationProfile = synchronizationProfile;
            this.itemsLinkEnricher = itemsLinkEnricher;
        }

        /// <summary>
        /// The Jira-side results are gathered first and the TFS-side results second, all into one
        /// MergedItemsLinks. Only the TFS side needs the context and the token, because
        /// FillJiraIssueKeys takes them. Empty link lists on both sides give four empty lists.
        /// </summary>
        public virtual MergedItemsLinks Merge(SynchronizationContext context, ItemsLinksMergeData itemsLinksMergeData, CancellationToken cancellationToken)
        {
            var itemsLinksToMerge = new MergedItemsLinks();

            Log.Debug($"Looking for not synchronized links among Jira issue ({itemsLinksMergeData.IssueKey}) {itemsLinksMergeData.JiraItemsLinks.Count} link(s),"
                      + $" and TFS work item (#{itemsLinksMergeData.WorkItemId}) {itemsLinksMergeData.TfsItemsLinks.Count} link(s)");

            itemsLinksToMerge.AddItemsLinks(FindJiraLinksWithoutPair(itemsLinksMergeData));
            itemsLinksToMerge.AddItemsLinks(FindTfsLinksWithoutPair(context, itemsLinksMergeData, cancellationToken));

            return itemsLinksToMerge;
        }

        /// <summary>
        /// Returns the combined result for every Jira link that has no TFS counterpart; an empty
        /// list yields an empty result.
        /// </summary>
        private MergedItemsLinks FindJiraLinksWithoutPair(ItemsLinksMergeData itemsLinksMergeData)
        {
            var mergedItemsLinks = new MergedItemsLinks();
            foreach (var jiraLinkModel in itemsLinksMergeData.JiraItemsLinks)
            {
                // From here on only the enriched link is compared, recorded and queued; the
                // original Jira link is not used again.
                var enrichedJiraLinkModel = itemsLinkEnricher.FillTfsWorkItemIds(jiraLinkModel);

                if (IsAnyLinkEndNotSynchronized(enrichedJiraLinkModel))
                {
                    continue;
                }

                // A null from FirstOrDefault becomes None on conversion to Option, and the IsNone
                // check below treats that as "no TFS counterpart".
                Option<ItemsLink> tfsLink = itemsLinksMergeData.TfsItemsLinks.FirstOrDefault(link => link.Equals(enrichedJiraLinkModel));
                // This runs before the IsNone check, so paired links are reported to the service
                // as well. The Jira link goes in the first argument and the TFS match (possibly
                // None) in the second; the TFS-side search swaps these roles.
                var isItemsLinkKnown = knownItemsLinksService.UpdateDatabaseAndTellIfItemsLinkIsKnown(
                    Optional<ItemsLink>(enrichedJiraLinkModel), tfsLink, itemsLinksMergeData.IssueKey, itemsLinksMergeData.WorkItemId, synchronizationProfile);
                if (tfsLink.IsNone)
                {
                    mergedItemsLinks.AddItemsLinks(FillListOfItemLinksToMergeBasedOnJira(itemsLinksMergeData, isItemsLinkKnown, enrichedJiraLinkModel));
                }
            }

            return mergedItemsLinks;
        }

        private MergedItemsLinks FillListOfItemLinksToMergeBasedOnJira(ItemsLinksMergeData itemsLinksMergeData, bool isItemsLinkKnown, ItemsLink enrichedJiraLinkModel)
        {
            var mergedItemsLinks = new MergedItemsLinks();

            // Worked cases: a known link with direction TfsToJira is removed from Jira. A known
            // link with JiraToTfs is created in TFS. An unknown link is created in TFS in either
            // direction.
            if (isItemsLinkKnown && SynchronizationDirection.TfsToJira == itemsLinksMergeData.SynchronizationDirection)
            {
                mergedItemsLinks.ItemsLinksToRemoveFromJira.Add(enrichedJiraLinkModel);
            }
            else
            {
                mergedItemsLinks.ItemsLinksToCreateInTfs.Add(enrichedJiraLinkModel);
            }

            return mergedItemsLinks;
        }

        /// <summary>
        /// Mirror of the Jira-side search: returns the combined result for every TFS link with no
        /// Jira counterpart, or an empty result.
        /// </summary>
        private MergedItemsLinks FindTfsLinksWithoutPair(SynchronizationContext context, ItemsLinksMergeData itemsLinksMergeData, CancellationToken cancellationToken)
        {
            var mergedItemsLinks = new MergedItemsLinks();
            foreach (var tfsLinkModel in itemsLinksMergeData.TfsItemsLinks)
            {
                // Unlike the Jira-side enrichment, this one needs the synchronization context and
                // the cancellation token.
                var enrichedTfsLinkModel = itemsLinkEnricher.FillJiraIssueKeys(context, tfsLinkModel, cancellationToken);

                if (IsAnyLinkEndNotSynchronized(enrichedTfsLinkModel))
                {
                    continue;
                }

                Option<ItemsLink> jiraLink = itemsLinksMergeData.JiraItemsLinks.FirstOrDefault(link => link.Equals(enrichedTfsLinkModel));
                // The roles are swapped here: the Jira match (possibly None) goes first, the
                // enriched TFS link second.
                var isItemsLinkKnown = knownItemsLinksService.UpdateDatabaseAndTellIfItemsLinkIsKnown(
                    jiraLink, Optional<ItemsLink>(enrichedTfsLinkModel), itemsLinksMergeData.IssueKey, itemsLinksMergeData.WorkItemId, synchronizationProfile);
                if (jiraLink.IsNone)
                {
                    mergedItemsLinks.AddItemsLinks(FillListOfItemLinksToMergeBasedOnTfs(itemsLinksMergeData, isItemsLinkKnown, enrichedTfsLinkModel));
                }
            }

            return mergedItemsLinks;
        }

        private MergedItemsLinks FillListOfItemLinksToMergeBasedOnTfs(ItemsLinksMergeData itemsLinksMergeData, bool isItemsLinkKnown, ItemsLink enrichedTfsLinkModel)
        {
            var mergedItemsLinks = new MergedItemsLinks();

            // Worked cases: a known link with direction JiraToTfs is removed from TFS. A known
            // link with TfsToJira is created in Jira. An unknown link is created in Jira in either
            // direction.
            if (isItemsLinkKnown && SynchronizationDirection.JiraToTfs == itemsLinksMergeData.SynchronizationDirection)
            {
                mergedItemsLinks.ItemsLinksToRemoveFromTfs.Add(enrichedTfsLinkModel);
            }
            else
            {
                mergedItemsLinks.ItemsLinksToCreateInJira.Add(enrichedTfsLinkModel);
            }

            return mergedItemsLinks;
        }

        private bool IsAnyLinkEndNotSynchronized(ItemsLink itemsLink)
        {
            // All four ends need a value: both Jira issue keys and both TFS work item ids. A link
            // with even one None is left out of every list and is never passed to the known-links
            // service.
            var isAnyEndNotSynchronized = itemsLink.JiraIssue1Key.IsNone || itemsLink.JiraIssue2Key.IsNone || itemsLink.TfsWorkItem1Id.IsNone || itemsLink.TfsWorkItem2Id.IsNone;
            if (isAnyEndNotSynchronized)
            {
                Log.Debug($"Skipping link {itemsLink}, because not all items are synchronized");
            }
            return isAnyEndNotSynchronized;
        }

        /// <summary>
        /// The four lists are created empty and the readonly fields are never reassigned, but their
        /// contents stay mutable. Results are built in fresh instances and folded together with
        /// AddItemsLinks.
        /// </summary>
        public class MergedItemsLinks
        {
            public readonly List<ItemsLink> ItemsLinksToCreateInJira;
            public readonly List<ItemsLink> ItemsLinksToCreateInTfs;
            public readonly List<ItemsLink> ItemsLinksToRemoveFromJira;
            public readonly List<ItemsLink> ItemsLinksToRemoveFromTfs;

            public MergedItemsLinks()
            {
                ItemsLinksToCreateInJira = new List<ItemsLink>();
                ItemsLinksToCreateInTfs = new List<ItemsLink>();
                ItemsLinksToRemoveFromJira = new List<ItemsLink>();
                ItemsLinksToRemoveFromTfs = new List<ItemsLink>();
            }

            /// <summary>
            /// Each list of the argument is appended to the matching list here in its original
            /// order; nothing is removed or de-duplicated.
            /// </summary>
            public void AddItemsLinks(MergedItemsLinks mergedItemsLinks)
            {
                ItemsLinksToCreateInJira.AddRange(mergedItemsLinks.ItemsLinksToCreateInJira);
                ItemsLinksToCreateInTfs.AddRange(mergedItemsLinks.ItemsLinksToCreateInTfs);
                ItemsLinksToRemoveFromJira.AddRange(mergedItemsLinks.ItemsLinksToRemoveFromJira);
                ItemsLinksToRemoveFromTfs.AddRange(mergedItemsLinks.ItemsLinksToRemoveFromTfs);
            }
        }
    }
}
