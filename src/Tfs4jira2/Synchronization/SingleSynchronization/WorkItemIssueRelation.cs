/*
 * Checks that a work item and its Jira issue point at each other before the pair is synchronized.
 */
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class WorkItemIssueRelation
    {
        private readonly SyncProfile syncProfile;

        public WorkItemIssueRelation(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;
        }

        public bool WorkItemIssueLinkIsCorrect(IssueWorkItemPair pair)
        {
            // Pairs with a null or empty issue key pass unchecked.
            if (string.IsNullOrEmpty(pair.IssueKey))
            {
                return true;
            }
            // The work item id stored in the issue's custom field is read as text and compared by
            // exact string equality. For example, work item 42 whose issue field holds 17 fails.
            var issueWorkItemId = pair.Issue["fields"][syncProfile.JiraTfsCustomFieldId].ToString();
            if (!string.IsNullOrEmpty(pair.WorkItemId) && issueWorkItemId == pair.WorkItemId)
            {
                return true;
            }
            // This check never returns false. A mismatch or an empty WorkItemId throws an error
            // tied to the pair, marked as TfsToJira.
            throw new SyncPairSynchronizationException(pair, new SynchronizationException(
                $"WorkItem:{pair.WorkItemId} points to {pair.IssueKey}, but the Jira Issue points to workItem:{issueWorkItemId}!!! " +
                "Foul play suspected. Was the workitem cloned/duplicated?", SynchronizationDirection.TfsToJira));
        }
    }
}
