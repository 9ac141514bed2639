/*
 * Carries the inputs for merging the links of one Jira issue with those of its paired TFS work
 * item: both link lists, the two item identifiers and the direction of the current
 * synchronization.
 */
using System.Collections.Generic;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Mergerer
{
    public class ItemsLinksMergeData
    {
        internal IList<ItemsLink> JiraItemsLinks { get; }
        internal IList<ItemsLink> TfsItemsLinks { get; }
        internal string IssueKey { get; }
        internal int WorkItemId { get; }
        /// <summary>
        /// For a link that is known but missing on one side, this direction decides whether the
        /// merge removes the remaining copy or creates the missing one.
        /// </summary>
        internal SynchronizationDirection SynchronizationDirection { get; }

        public ItemsLinksMergeData(IList<ItemsLink> jiraItemsLinks, IList<ItemsLink> tfsItemsLinks, string issueKey, int workItemId, SynchronizationDirection synchronizationDirection)
        {
            JiraItemsLinks = jiraItemsLinks;
            TfsItemsLinks = tfsItemsLinks;
            IssueKey = issueKey;
            WorkItemId = workItemId;
            SynchronizationDirection = synchronizationDirection;
        }
    }
}
