/*
 * Applies an already merged set of link changes to one Jira issue and records the same changes in
 * the known-links store. Links are removed from the issue model before new ones are added, the
 * issue is saved through the Jira sink, and only after that are the stored link records updated
 * under the profile, so a save that throws leaves the store untouched.
 */
using log4net;
using synchronizer.Connectors.Jira;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Extensions;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Tfs4jira2.Synchronization.Mergerer;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Tfs4jira2.Synchronization.Sink;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class JiraLinksSynchronizer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LinksSynchronizer));

        private readonly JiraSink jiraSink;
        private readonly KnownItemsLinksService knownItemsLinksService;
        private readonly JiraLinksCaster jiraLinksCaster;
        private readonly SynchronizationProfile synchronizationProfile;
        
        /// <summary>
        /// Leaves every dependency null, so the base UpdateIssueLinks works only on instances built
        /// with the full constructor.
        /// </summary>
        public JiraLinksSynchronizer() 
        { }

        public JiraLinksSynchronizer(JiraSink jiraSink, KnownItemsLinksService knownItemsLinksService, JiraLinksCaster jiraLinksCaster, SynchronizationProfile synchronizationProfile)
        {
            this.jiraSink = jiraSink;
            this.knownItemsLinksService = knownItemsLinksService;
            this.jiraLinksCaster = jiraLinksCaster;
            this.synchronizationProfile = synchronizationProfile;
        }

        public virtual void UpdateIssueLinks(JiraIssueModel jiraIssueModel, ItemsLinksMergerer.MergedItemsLinks mergedItemsLinks, SynchronizationDirection synchronizationDirection)
        {
            Log.Debug($"Trying to update Jira issue {jiraIssueModel} links");

            jiraIssueModel = jiraLinksCaster.RemoveIssueLinks(jiraIssueModel, mergedItemsLinks.ItemsLinksToRemoveFromJira);
            // The direction is used only when adding links; removals rely on the caster and the
            // link list alone.
            jiraIssueModel = jiraLinksCaster.AddIssueLinks(jiraIssueModel, mergedItemsLinks.ItemsLinksToCreateInJira, synchronizationDirection);

            jiraSink.SaveJiraIssue(jiraIssueModel);

            knownItemsLinksService.RemoveItemsLinksFromDbByJiraPart(mergedItemsLinks.ItemsLinksToRemoveFromJira, synchronizationProfile);
            knownItemsLinksService.AddItemsLinksIntoDb(mergedItemsLinks.ItemsLinksToCreateInJira, synchronizationProfile);

            Log.Info($"Links of issue {jiraIssueModel} updated");
        }
    }
}
