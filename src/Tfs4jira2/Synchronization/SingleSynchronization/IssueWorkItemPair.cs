/*
 * Binds one Jira issue to one TFS work item and drives their synchronization in either direction
 * through SimplePairSynchronizer. Two constructors start from one side and resolve the other. From
 * an issue they use the profile's custom field, and from a work item they use the Jira key the
 * caster reads from it; Construct then fetches whichever key is non-empty. Two further
 * constructors take objects that are already loaded and do no fetch. Both sync methods update an
 * existing pair when both keys are set and otherwise create the missing side, rewrapping any
 * SynchronizationException with the pair.
 */
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using System.Threading;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Extensions;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Tfs4jira2.Synchronization.Service;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class IssueWorkItemPair
    {
        /// <summary>
        /// The logger is registered under SingleSynchronizationCycle, so these entries share that
        /// logger's name.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(SingleSynchronizationCycle));
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster = new TfsSynchronizedIssueCaster();
        public string IssueKey { get; private set; }
        public string WorkItemId { get; private set; }
        public bool IsMarkedForForcedSynchronization { get; private set; }
        public JToken Issue { get; private set; }
        public IItem TfsWorkItem { get; private set; }

        /// <summary>
        /// An empty or null key leaves both the key property and its object null, which is how the
        /// sync methods later detect a missing side. Example: issueKey "ABC-1" with workItemId ""
        /// loads the issue only, so SynchronizeToTfs creates a new work item. On a non-numeric id,
        /// int.Parse throws FormatException rather than SynchronizationException, so that exception
        /// escapes the constructors' catch blocks.
        /// </summary>
        private void Construct(string issueKey, string workItemId, bool isMarkedForForcedSynchronization,
            IJiraService jiraService, SynchronizationContext context, CancellationToken cancellationToken)
        {
            IsMarkedForForcedSynchronization = isMarkedForForcedSynchronization;
            if (!string.IsNullOrEmpty(issueKey))
            {
                IssueKey = issueKey;
                Issue = jiraService.GetIssue(IssueKey, context.SyncProfile);
            }

            if (!string.IsNullOrEmpty(workItemId))
            {
                WorkItemId = workItemId;
                var itemsSource = context.TfsConnector.GetItemsSource();
                TfsWorkItem = itemsSource.GetItem(int.Parse(WorkItemId), cancellationToken).SynchronouslyGetResult();
            }
        }

        public IssueWorkItemPair(SynchronizationContext context, JToken issue, IJiraService jiraService,
            bool isMarkedForForcedSynchronization, CancellationToken cancellationToken)
        {
            try
            {
                var issueKey = issue["key"].Value<string>();
                // Assumes the field exists, as VerifyCustomField checks earlier in the Jira cycle.
                // A JSON null value becomes an empty string below, which leaves the pair without a
                // work item.
                var workItemId = issue["fields"][context.SyncProfile.JiraTfsCustomFieldId];
                Construct(issueKey, workItemId.ToString(), isMarkedForForcedSynchronization, jiraService, context,
                    cancellationToken);
            }
            catch (SynchronizationException e)
            {
                throw new JiraIssueSynchronizationException(issue, e);
            }
        }

        public IssueWorkItemPair(SynchronizationContext context, IItem wi, IJiraService jiraService,
            bool isMarkedForForcedSynchronization = false, CancellationToken cancellationToken = default)
        {
            try
            {
                var workItemId = wi.Id;
                // None from the caster becomes an empty string, so Construct loads only the work
                // item side.
                string issueKey = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(wi, context.SyncProfile)
                    .Some(key => key)
                    .None(string.Empty);
                // The work item is fetched again by id rather than taking wi itself.
                Construct(issueKey, workItemId.ToString(), isMarkedForForcedSynchronization, jiraService, context,
                    cancellationToken);
            }
            catch (SynchronizationException e)
            {
                throw new WorkItemSynchronizationException(wi, e);
            }
        }

        /// <summary>
        /// Takes both objects as given with no fetch; neither may be null, since its id or key is
        /// read here.
        /// </summary>
        public IssueWorkItemPair(IItem tfsWorkItem, JToken issue, bool isMarkedForForcedSynchronization)
        {
            TfsWorkItem = tfsWorkItem;
            Issue = issue;
            IsMarkedForForcedSynchronization = isMarkedForForcedSynchronization;
            WorkItemId = tfsWorkItem.Id.ToString();
            IssueKey = issue["key"].Value<string>();
        }

        public IssueWorkItemPair(IItem tfsWorkItem, JToken issue, bool isMarkedForForcedSynchronization, string issueKey,
            string workItemId)
        {
            TfsWorkItem = tfsWorkItem;
            Issue = issue;
            IsMarkedForForcedSynchronization = isMarkedForForcedSynchronization;
            IssueKey = issueKey;
            WorkItemId = workItemId;
        }

        public IssueWorkItemPair SynchronizeToTfs(SimplePairSynchronizer simplePairSynchronizer,
            SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                // Construct leaves empty keys null, so null is what marks a missing side here.
                if (IssueKey != null && WorkItemId != null)
                {
                    Log.Debug($"Synchronize issue:{IssueKey} to wi:{WorkItemId}");
                    return simplePairSynchronizer.SynchronizePair(this, SynchronizationDirection.JiraToTfs, context,
                        cancellationToken);
                }

                Log.Debug($"Synchronize issue:{IssueKey} with to a new workItem.");
                return simplePairSynchronizer.SynchronizeIssue(IssueKey, context, cancellationToken);
            }
            catch (SynchronizationException e)
            {
                throw new SyncPairSynchronizationException(this, e);
            }
        }

        public IssueWorkItemPair SynchronizeToJira(SimplePairSynchronizer simplePairSynchronizer,
            SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                // Same rule as SynchronizeToTfs, except that an existing pair is pushed TfsToJira
                // and a lone work item becomes a new issue.
                if (IssueKey != null && WorkItemId != null)
                {
                    Log.Debug($"Synchronize workitem: {WorkItemId} to issue:{IssueKey}");
                    return simplePairSynchronizer.SynchronizePair(this, SynchronizationDirection.TfsToJira, context,
                        cancellationToken);
                }

                Log.Debug($"Synchronize workItem:{TfsWorkItem} to a new issue");
                return simplePairSynchronizer.SynchronizeWorkItem(TfsWorkItem, context, cancellationToken);
            }
            catch (SynchronizationException e)
            {
                throw new SyncPairSynchronizationException(this, e);
            }
        }
    }
}
