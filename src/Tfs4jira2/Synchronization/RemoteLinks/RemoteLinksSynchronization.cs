/*
 * Merges remote links between a paired Jira issue and TFS work item. The issue's collection is
 * first replaced with one freshly fetched from Jira. Then, as the profile allows, the work item's
 * links are added to the issue's collection and the issue's links to the work item's. The returned
 * task is already complete and carries the same pair, whose collections were changed in place.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Tfs4jira2.Synchronization.Sources;

namespace synchronizer.Tfs4jira2.Synchronization.RemoteLinks
{
    public class RemoteLinksSynchronization : ISynchronization
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RemoteLinksSynchronization));
        
        private readonly JiraSource jiraSource;
        private readonly SynchronizationProfile synchronizationProfile;

        public RemoteLinksSynchronization(SynchronizationProfile synchronizationProfile, JiraSource jiraSource)
        {
            this.jiraSource = jiraSource;
            this.synchronizationProfile = synchronizationProfile;
        }

        public Task<Tuple<JiraIssueModel, IItem>> Synchronize(
            Tuple<JiraIssueModel, IItem> pairToSynchronize, 
            SynchronizationDirection synchronizationDirection, 
            SynchronizationContext context, 
            CancellationToken cancellationToken
        )
        {
            var workItem = pairToSynchronize.Item2;
            var jiraIssue = pairToSynchronize.Item1;

            Log.Debug($"Remote Links synchronization between Jira issue {jiraIssue} and TFS work item #{workItem.Id}");
            // Fetched before either merge, so the TFS side receives Jira's current links rather
            // than those loaded with the issue.
            jiraIssue.RemoteLinkCollection = jiraSource.GetRemoteLinks(jiraIssue.IssueKey);

            if (synchronizationProfile.ShouldSynchronizeRemoteLinksToJira())
            {
                jiraIssue.RemoteLinkCollection.AddRange(workItem.RemoteLinkCollection);
            }

            if (synchronizationProfile.ShouldSynchronizeRemoteLinksToTfs())
            {
                // This runs after the merge into Jira, so when both directions are enabled, the
                // issue's collection passed here already includes the work item's links.
                workItem.RemoteLinkCollection.AddRange(jiraIssue.RemoteLinkCollection);
            }

            return Task.FromResult(new Tuple<JiraIssueModel, IItem>(jiraIssue, workItem));
        }
    }
}
