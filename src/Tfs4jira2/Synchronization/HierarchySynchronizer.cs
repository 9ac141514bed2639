/*
 * Keeps the parent of a Jira issue and the parent of its paired TFS work item in step for one
 * synchronization direction. Jira to TFS reads the issue's parent key, loads that parent issue
 * through the Jira source, reads the work item id recorded on it and adds that id as the work
 * item's parent link. TFS to Jira reads the work item's parent id, fetches that work item from the
 * TFS source, reads the issue key recorded on it for the profile, loads that issue model and sets
 * it as the new parent. Subtasks are skipped, and a missing counterpart never clears an existing
 * parent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using static LanguageExt.Prelude;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Tfs4jira2.Synchronization.Sources;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class HierarchySynchronizer : ISynchronization
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(HierarchySynchronizer));

        private readonly JiraSource jiraSource;
        private readonly IItemsSource tfsSource;
        private readonly JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster;
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster;

        public HierarchySynchronizer(JiraSource jiraSource, IItemsSource tfsSource, JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster, TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster)
        {
            this.jiraSource = jiraSource;
            this.tfsSource = tfsSource;
            this.jiraSynchronizedWorkItemCaster = jiraSynchronizedWorkItemCaster;
            this.tfsSynchronizedIssueCaster = tfsSynchronizedIssueCaster;
        }

        public async Task<Tuple<JiraIssueModel, IItem>> Synchronize(Tuple<JiraIssueModel, IItem> pairToSynchronize, SynchronizationDirection synchronizationDirection, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var issueModel = pairToSynchronize.Item1;
            var workItem = pairToSynchronize.Item2;

            Log.Debug($"Hierarchy synchronization between Jira issue {issueModel.IssueKey} and TFS work item #{workItem.Id}");

            if (issueModel.IsSubtask())
            {
                Log.Debug($"Skipping hierarchy synchronization, because Jira issue {issueModel} is a subtask");
                return pairToSynchronize;
            }

            // Directions other than these two cases fall through, and the pair comes back
            // unchanged; only the TFS to Jira path awaits a lookup, while the Jira to TFS path
            // runs synchronously.
            switch (synchronizationDirection)
            {
                case SynchronizationDirection.JiraToTfs:
                    SynchronizeFromJiraToTfs(issueModel, workItem);
                    break;
                case SynchronizationDirection.TfsToJira:
                    await SynchronizeFromTfsToJira(workItem, issueModel, context, cancellationToken);
                    break;
            }

            return pairToSynchronize;
        }

        public void SynchronizeFromJiraToTfs(JiraIssueModel issueModel, IItem workItem)
        {
            // Bind chains two optional steps, so either no parent key or a parent issue with no
            // recorded work item id gives None; for example, a parent key whose issue records work
            // item 42 gives Some(42).
            var parentWorkItemId = issueModel.GetParentIssueKey().Bind(GetSynchronizedWorkItemIdForIssue);
            SetWorkItemParentIfNeeded(workItem, parentWorkItemId);
        }

        public async Task SynchronizeFromTfsToJira(IItem workItem, JiraIssueModel issueModel, SynchronizationContext context, CancellationToken cancellationToken)
        {
            // Value() is reached only inside the IsSome branch, so a work item without a parent
            // link never causes a TFS fetch.
            var workItemParentId = workItem.ItemsLinkCollection.GetParentId();
            if (workItemParentId.IsSome)
            {
                var parentIssueKey = await GetSynchronizedIssueKeyForWorkItem(workItemParentId.Value(), context, cancellationToken);
                SetIssueParentIfNeeded(issueModel, parentIssueKey, context);
            }
            else if (workItemParentId.IsNone)
            {
                Log.Debug($"Skipping setting Jira issue's {issueModel} parent, TFS work item's parent not found");
            }
        }

        private void SetWorkItemParentIfNeeded(IItem workItem, Option<int> parentWorkItemId)
        {
            if (parentWorkItemId.IsNone)
            {
                Log.Debug($"Skipping setting TFS work item's #{workItem.Id} parent, because removing parents is disabled");
                return;
            }

            // A parent link is added only when the work item has no parent or a different one; for
            // example, current parent 12 and target 15 adds a link to 15, while current 15 and
            // target 15 changes nothing.
            var currentWorkItemParent = workItem.ItemsLinkCollection.GetParentId();

            if (currentWorkItemParent.IsNone || !currentWorkItemParent.Equals(parentWorkItemId))
            {
                Log.Debug($"Setting TFS work item's #{workItem.Id} parent to: {parentWorkItemId}");
                workItem.ItemsLinkCollection.AddParent(parentWorkItemId.Value());
            }
        }

        private void SetIssueParentIfNeeded(JiraIssueModel issueModel, Option<string> parentIssueKey, SynchronizationContext context)
        {
            if (parentIssueKey.IsNone)
            {
                Log.Debug($"Skipping setting Jira issue's {issueModel} parent, because removing parents is disabled");
                return;
            }

            // Unlike the TFS side, the current Jira parent is not compared first; the parent issue
            // model is loaded and set whenever a key was found.
            Option<JiraIssueModel> parent = parentIssueKey.Map(parentKey => jiraSource.GetIssueModel(parentKey, context));

            issueModel.SetNewParent(parent);
        }

        private Option<int> GetSynchronizedWorkItemIdForIssue(string issueKey)
        {
            var issue = jiraSource.GetIssue(issueKey);
            var workItemId = jiraSynchronizedWorkItemCaster.GetWorkItemIdFromJiraIssue(issue);
            return workItemId;
        }

        private async Task<Option<string>> GetSynchronizedIssueKeyForWorkItem(int workItemId, SynchronizationContext context, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) means the cast below may run on a thread-pool thread rather
            // than in the caller's context.
            var item = await tfsSource.GetItem(workItemId, cancellationToken).ConfigureAwait(false);
            return tfsSynchronizedIssueCaster.GetIssueKeyFromWorkItem(item, context.SynchronizationProfile);
        }
    }
}
