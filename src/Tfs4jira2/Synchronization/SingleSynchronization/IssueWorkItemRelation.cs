/*
 * Verifies that the work item an issue points to points back to that same issue, using the Jira
 * key the caster reads from the work item. A pair without a work item id, or whose work item
 * stores no key, passes. A mismatch throws a SyncPairSynchronizationException instead of returning
 * false.
 */
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Tfs4jira2.Synchronization.Caster;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class IssueWorkItemRelation
    {
        private readonly SyncProfile syncProfile;

        /// <summary>
        /// Public and writable, so the caster can be swapped on an instance.
        /// </summary>
        public TfsSynchronizedIssueCaster TfsSynchronizedIssueCaster = new TfsSynchronizedIssueCaster();

        public IssueWorkItemRelation(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;
        }

        public bool IssueWorkItemLinkIsCorrect(IssueWorkItemPair pair)
        {
            if (string.IsNullOrEmpty(pair.WorkItemId))
            {
                // Nothing to check here.
                return true;
            }

            Option<string> jiraIssueKeyFromWorkItem =
                TfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(pair.TfsWorkItem, syncProfile);
            if (jiraIssueKeyFromWorkItem.IsNone)
            {
                return true;
            }

            // The comparison is ordinal and case-sensitive. Example: issue A-1 pointing to work
            // item 42 that stores A-2 throws, while a stored A-1 passes.
            bool theJiraIssueKeyGivenInputIsTheSameAsStoredInTheWorkItem =
                pair.IssueKey.Equals(jiraIssueKeyFromWorkItem.ValueUnsafe());
            if (!theJiraIssueKeyGivenInputIsTheSameAsStoredInTheWorkItem)
            {
                throw new SyncPairSynchronizationException(pair,
                    new SynchronizationException(
                        $"Issue {pair.IssueKey} points to {pair.WorkItemId}, but the workitem points" +
                        $" to {jiraIssueKeyFromWorkItem.ValueUnsafe()}!!! " +
                        $"Foul play suspected. Was the issue cloned?",
                        SynchronizationDirection.JiraToTfs));
            }

            return true;
        }
    }
}
