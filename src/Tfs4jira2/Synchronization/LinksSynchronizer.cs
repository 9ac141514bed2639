/*
 * Synchronizes the links between one Jira issue and one TFS work item. Synchronize reads each
 * side's links through a caster and a filter; the Jira links also get a TFS link type from
 * ItemsLinkEnricher. It then hands both lists to ItemsLinksMergerer, which returns sets of links
 * to create and remove on each side. The Jira sets go to JiraLinksSynchronizer and the TFS sets to
 * TfsLinksSynchronizer, each only when the profile allows that direction and that side has
 * changes. Apart from the cached issue lookups through jiraSource, the class holds only wiring and
 * keeps no per-call state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Tfs4jira2.Synchronization.Enricher;
using synchronizer.Tfs4jira2.Synchronization.LinkFilter;
using synchronizer.Tfs4jira2.Synchronization.Mergerer;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Tfs4jira2.Synchronization.Sink;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using synchronizer.Tfs4jira2.Utils;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class LinksSynchronizer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LinksSynchronizer));

        private readonly SynchronizationContext synchronizationContext;
        private readonly SynchronizationProfile synchronizationProfile;

        private readonly JiraSource jiraSource;
        private readonly IItemsSource itemsSource;
        private readonly JiraLinksCaster jiraLinksCaster;
        private readonly TfsLinksCaster tfsLinksCaster;
        private readonly ItemsLinksMergerer linksMergerer;
        private readonly JiraLinksSynchronizer jiraLinksSynchronizer;
        private readonly TfsLinksSynchronizer tfsLinksSynchronizer;
        private readonly TfsLinksFilter tfsLinksFilter;
        private readonly JiraLinksFilter jiraLinksFilter;
        private readonly ItemsLinkEnricher itemsLinkEnricher;

        /// <summary>
        /// Builds every collaborator from the context's profile and TFS connector. One
        /// KnownItemsLinksService is created here and passed to the mergerer and to both per-side
        /// synchronizers, so all three use the same known-links store. The enricher is shared by
        /// the mergerer and the Jira link preparation.
        /// </summary>
        public LinksSynchronizer(SynchronizationContext synchronizationContext, JiraSource jiraSource)
        {
            this.synchronizationContext = synchronizationContext;
            synchronizationProfile = synchronizationContext.SynchronizationProfile;
            this.jiraSource = jiraSource;
            itemsSource = synchronizationContext.TfsConnector.GetItemsSource();
            JiraSynchronizedWorkItemCaster jiraSynchronizedItemCaster = new JiraSynchronizedWorkItemCaster(synchronizationProfile);
            TfsSynchronizedIssueCaster tfsSynchronizedItemCaster = new TfsSynchronizedIssueCaster();
            itemsLinkEnricher =
                new ItemsLinkEnricher(jiraSource, jiraSynchronizedItemCaster, tfsSynchronizedItemCaster);
            jiraLinksCaster = new JiraLinksCaster(synchronizationProfile);
            tfsLinksCaster = new TfsLinksCaster(synchronizationProfile);
            KnownItemsLinksService knownItemsLinksService =
                new KnownItemsLinksService(new KnownItemsLinksFacade());
            linksMergerer =
                new ItemsLinksMergerer(knownItemsLinksService, synchronizationProfile, itemsLinkEnricher);
            jiraLinksSynchronizer =
                new JiraLinksSynchronizer(new JiraSink(synchronizationProfile), knownItemsLinksService, jiraLinksCaster,
                    synchronizationProfile);
            tfsLinksSynchronizer =
                new TfsLinksSynchronizer(knownItemsLinksService, tfsLinksCaster, synchronizationProfile);
            jiraLinksFilter = new JiraLinksFilter(jiraSource, synchronizationProfile);
            tfsLinksFilter = new TfsLinksFilter(itemsSource, synchronizationProfile);

        }

        /// <summary>
        /// Unlike the other constructor, this one leaves synchronizationContext unset, so
        /// Synchronize uses its context argument in its place.
        /// </summary>
        public LinksSynchronizer(SyncProfile syncProfile,
            JiraSource jiraSource,
            IItemsSource itemsSource,
            JiraLinksCaster jiraLinksCaster,
            TfsLinksCaster tfsLinksCaster,
            ItemsLinksMergerer linksMergerer,
            JiraLinksSynchronizer jiraLinksSynchronizer,
            TfsLinksSynchronizer tfsLinksSynchronizer)
        {
            this.jiraSource = jiraSource;
            this.itemsSource = itemsSource;
            this.jiraLinksCaster = jiraLinksCaster;
            this.tfsLinksCaster = tfsLinksCaster;
            this.linksMergerer = linksMergerer;
            this.jiraLinksSynchronizer = jiraLinksSynchronizer;
            this.tfsLinksSynchronizer = tfsLinksSynchronizer;
            // Only the profile, the enricher and the two filters are built here; all other
            // collaborators come in as arguments.
            synchronizationProfile = new SynchronizationProfile(syncProfile);
            itemsLinkEnricher = new ItemsLinkEnricher(jiraSource,
                new JiraSynchronizedWorkItemCaster(synchronizationProfile), new TfsSynchronizedIssueCaster());
            jiraLinksFilter = new JiraLinksFilter(jiraSource, synchronizationProfile);
            tfsLinksFilter = new TfsLinksFilter(itemsSource, synchronizationProfile);
        }

        /// <summary>
        /// Needs a non-null workItem, since its Id is read for logging and the merge data. The
        /// direction is passed unchanged to the mergerer and to both per-side updates.
        /// </summary>
        public async Task<Tuple<JiraIssueModel, IItem>> Synchronize(SynchronizationContext context, String issueKey,
            IItem workItem, SynchronizationDirection synchronizationDirection, CancellationToken cancellationToken)
        {
            Log.Debug($"Links synchronization between Jira issue {issueKey} and TFS work item #{workItem.Id}. " +
                      $"Direction: #{synchronizationDirection}");
            // Reads the issue's JSON by key; its links are what the merge compares against the
            // work item's.
            JToken jiraIssue = jiraSource.GetIssue(issueKey);
            IList<ItemsLink> jiraLinks = PrepareJiraIssueLinks(context, jiraIssue, cancellationToken);
            IList<ItemsLink> tfsLinks = PrepareTfsWorkItemLinks(workItem, cancellationToken);
            // Bundles both link lists with the two ids and the direction. The mergerer compares
            // them and returns the four create and remove sets used below.
            ItemsLinksMergeData mergeData = new ItemsLinksMergeData(jiraLinks, tfsLinks, issueKey, workItem.Id,
                synchronizationDirection);
            ItemsLinksMergerer.MergedItemsLinks
                mergedItemsLinks = linksMergerer.Merge(context, mergeData, cancellationToken);
            // Logs before any write, so the planned changes appear even if an update then throws.
            LogLinksWhichRequireSynchronization(mergedItemsLinks);
            // The model is loaded after the merge and is both handed to the Jira update and
            // returned, so callers get it even when Jira is not written.
            JiraIssueModel jiraIssueModel = jiraSource.GetIssueModel(issueKey, synchronizationContext ?? context);
            // Both checks must pass: the profile must allow writing to Jira, and at least one link
            // must be created in or removed from Jira.
            if (synchronizationProfile.ShouldSynchronizeToJira() && HaveSomeLinksToUpdateInJira(mergedItemsLinks))
            {
                jiraLinksSynchronizer.UpdateIssueLinks(jiraIssueModel, mergedItemsLinks,
                    synchronizationDirection);
            }

            // The field synchronizationContext is passed here when set, else the context argument.
            if (synchronizationProfile.ShouldSynchronizeToTfs() && HaveSomeLinksToUpdateInTfs(mergedItemsLinks))
            {
                // The update saves the work item itself. The returned tuple holds the same
                // workItem reference that was passed in.
                tfsLinksSynchronizer.UpdateWorkItemLinks(workItem, mergedItemsLinks, synchronizationDirection,
                    synchronizationContext ?? context, cancellationToken);
            }
            return new Tuple<JiraIssueModel, IItem>(jiraIssueModel, workItem);
        }

        /// <summary>
        /// Casts the issue JSON to links, drops the ones the Jira filter rejects, then asks the
        /// enricher to fill in each kept link's TFS link type. The result is a new list with one
        /// entry per kept link.
        /// </summary>
        private IList<ItemsLink> PrepareJiraIssueLinks(SynchronizationContext context, JToken jiraIssue,
            CancellationToken cancellationToken)
        {
            IList<ItemsLink> issueLinks = jiraLinksCaster.GetIssueLinks(jiraIssue);
            issueLinks = jiraLinksFilter.Filter(jiraIssue, issueLinks);
            return issueLinks
                .Select(issueLink => itemsLinkEnricher.FillTfsLinkType(context, issueLink, cancellationToken)).ToList();
        }

        /// <summary>
        /// Casts the work item's links and filters them. Unlike the Jira side, no enrichment step
        /// runs.
        /// </summary>
        private IList<ItemsLink> PrepareTfsWorkItemLinks(IItem tfsWorkItem, CancellationToken cancellationToken)
        {
            IList<ItemsLink> tfsLinks = tfsLinksCaster.GetWorkItemLinks(tfsWorkItem);
            tfsLinks = tfsLinksFilter.Filter(tfsWorkItem, tfsLinks, cancellationToken);
            return tfsLinks;
        }

        /// <summary>
        /// True when the merge asks for at least one link to be created in or removed from Jira. An
        /// empty merge in both sets gives false.
        /// </summary>
        private Boolean HaveSomeLinksToUpdateInJira(ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks)
        {
            return mergedItemsLinks.ItemsLinksToCreateInJira.Count > 0 ||
                   mergedItemsLinks.ItemsLinksToRemoveFromJira.Count > 0;
        }

        /// <summary>
        /// The TFS counterpart of the Jira check above.
        /// </summary>
        private Boolean HaveSomeLinksToUpdateInTfs(ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks)
        {
            return mergedItemsLinks.ItemsLinksToCreateInTfs.Count > 0 ||
                   mergedItemsLinks.ItemsLinksToRemoveFromTfs.Count > 0;
        }

        /// <summary>
        /// Builds one debug message with a line for each non-empty set, its links rendered by
        /// IterateToString. For example, two links to create in TFS and nothing else give a single
        /// "ItemsLinks to create in TFS:" line. When all four sets are empty, nothing is logged.
        /// </summary>
        private void LogLinksWhichRequireSynchronization(ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks)
        {
            Boolean arItemsLinksToCreateInJira = mergedItemsLinks.ItemsLinksToCreateInJira.Count > 0;
            Boolean areItemsLinksToRemoveFromJira = mergedItemsLinks.ItemsLinksToRemoveFromJira.Count > 0;
            Boolean areItemsLinksToCreateInTfs = mergedItemsLinks.ItemsLinksToCreateInTfs.Count > 0;
            Boolean areItemsLinksToRemoveFromTfs = mergedItemsLinks.ItemsLinksToRemoveFromTfs.Count > 0;
            var message = new System.Text.StringBuilder();
            if (arItemsLinksToCreateInJira)
            {
                message.Append(
                    $"\nItemsLinks to create in Jira:{mergedItemsLinks.ItemsLinksToCreateInJira.IterateToString("\t")}");
            }
            if (areItemsLinksToRemoveFromJira)
            {
                message.Append(
                    $"\nItemsLinks to remove from Jira:{mergedItemsLinks.ItemsLinksToRemoveFromJira.IterateToString("\t")}");
            }
            if (areItemsLinksToCreateInTfs)
            {
                message.Append(
                    $"\nItemsLinks to create in TFS:{mergedItemsLinks.ItemsLinksToCreateInTfs.IterateToString("\t")}");
            }
            if (areItemsLinksToRemoveFromTfs)
            {
                message.Append(
                    $"\nItemsLinks to remove from TFS:{mergedItemsLinks.ItemsLinksToRemoveFromTfs.IterateToString("\t")}");
            }
            if (message.Length > 0)
            {
                Log.Debug(message.ToString());
            }
        }
    }
}
