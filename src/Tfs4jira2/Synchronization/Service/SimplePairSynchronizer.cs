/*
 * Synchronizes one Jira issue with one TFS work item, either as an existing pair in a given
 * direction or by creating the missing counterpart of an unlinked item. Each entry point first
 * does the main update or creation. It then re-reads the stored state and runs
 * PerformPairSynchronization, which synchronizes links and then hands the pair to
 * PairForSynchronization. Asynchronous TFS calls are awaited by blocking. Any exception, including
 * those thrown here on purpose, is rethrown wrapped in a SynchronizationException that carries the
 * direction.
 */
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Extensions;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;
using System;
using System.Collections.Generic;
using System.Threading;

namespace synchronizer.Tfs4jira2.Synchronization.Service
{
    /// <summary>
    /// Synchronizes single pair of JIRA issue and TFS work item
    /// </summary>
    public class SimplePairSynchronizer
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SimplePairSynchronizer));
        private readonly IJiraService jiraService;
        private readonly ITfsService tfsService;
        private readonly ICommentSynchronizationService commentsSynchronizer;

        public SimplePairSynchronizer(IJiraService jiraService,
                                      ITfsService tfsService,
                                      ICommentSynchronizationService commentsSynchronizer)
        {
            this.jiraService = jiraService;
            this.tfsService = tfsService;
            this.commentsSynchronizer = commentsSynchronizer;
        }

        /// <summary>
        /// Returns a pair built from the issue and work item as re-read after the main update.
        /// </summary>
        public virtual IssueWorkItemPair SynchronizePair(IssueWorkItemPair pair, SynchronizationDirection direction, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var workItem = pair.TfsWorkItem;
            var issue = pair.Issue;
            var issueKey = pair.IssueKey;
            var workItemId = pair.WorkItemId;

            Log.Debug($"Processing JIRA issue / TFS work item pair: {issueKey}, #{workItemId} (force={pair.IsMarkedForForcedSynchronization}, direction={direction.ToString()})");

            // Passed into UpdateWorkItem to collect issue links changed during the update.
            var updatedIssueLinks = new List<Tuple<string, int>>();

            try
            {
                // An undefined direction is rejected before anything is written; the catch below
                // wraps this exception again.
                if (direction == SynchronizationDirection.Undefined)
                {
                    throw new SynchronizationException($"Unknown sync direction! for workitem{workItem.Id} and issue {issue["key"].Value<string>()}",
                        direction);
                }

                if (direction == SynchronizationDirection.JiraToTfs)
                {
                    Log.Debug($"Synchronizing JIRA -> TFS");
                    tfsService.UpdateWorkItem(issue, context, updatedIssueLinks, cancellationToken).SynchronouslyGetResult();
                }
                else if (direction == SynchronizationDirection.TfsToJira)
                {
                    Log.Debug($"Synchronizing TFS -> JIRA");
                    jiraService.UpdateIssue(workItem, context);
                }

                // Both sides are re-read so that the later steps see what the update stored.
                // workItemId is text and is parsed here; a value that is not a number throws
                // FormatException, which is wrapped like any other error.
                workItem = context.TfsConnector.GetItemsSource().GetItem(int.Parse(workItemId), cancellationToken).SynchronouslyGetResult();
                issue = jiraService.GetIssue(issueKey, context.SyncProfile);
                // The result is built before PerformPairSynchronization runs, so it does not
                // reflect changes made by link or pair synchronization.
                IssueWorkItemPair updatedIssueWorkItemPair = new IssueWorkItemPair(workItem, issue, pair.IsMarkedForForcedSynchronization);

                Log.Debug($"JIRA issue / TFS work item pair: {issueKey}, #{workItemId} is synchronized.");
                PerformPairSynchronization(workItem, issueKey, direction, context, cancellationToken);

                return updatedIssueWorkItemPair;
            }
            catch (Exception exception)
            {
                throw new SynchronizationException(direction, exception);
            }
        }

        /// <summary>
        /// Creates a Jira issue for a TFS work item that has no linked issue, then synchronizes the
        /// new pair from TFS to Jira.
        /// </summary>
        public virtual IssueWorkItemPair SynchronizeWorkItem(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug($"Processing not linked TFS work item: {workItem.Id}");

            try
            {
                // The flag is true when the lowest bit of SubtaskSyncDirection's numeric value is
                // 0. For example, 2 gives true, while 1 and 3 give false.
                var issueKey = jiraService.CreateJiraIssueFromTfs(workItem, ((int)context.SyncProfile.SubtaskSyncDirection & 1) == 0, out var updatedWorkItemLinks, context, cancellationToken);
                // The issue is read before PerformPairSynchronization, but the work item is read
                // again after it. The returned issue can therefore be older than the returned work
                // item.
                JToken issue = jiraService.GetIssue(issueKey, context.SyncProfile);
                var itemsSource = context.TfsConnector.GetItemsSource();
                workItem = itemsSource.GetItem(workItem.Id, cancellationToken).SynchronouslyGetResult();
                PerformPairSynchronization(workItem, issueKey, SynchronizationDirection.TfsToJira, context, cancellationToken);
                workItem = itemsSource.GetItem(workItem.Id, cancellationToken).SynchronouslyGetResult();

                return new IssueWorkItemPair(workItem, issue, false);
            }
            catch (Exception exception)
            {
                throw new SynchronizationException(SynchronizationDirection.TfsToJira, exception);
            }
        }

        /// <summary>
        /// Creates a TFS work item for a Jira issue that has no linked work item, then synchronizes
        /// the new pair from Jira to TFS.
        /// </summary>
        public virtual IssueWorkItemPair SynchronizeIssue(string issueKey, SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug("Processing not linked JIRA issue: " + issueKey);

            try
            {
                var updatedIssueLinks = new List<Tuple<string, int>>();
                JToken issue = jiraService.GetIssue(issueKey, context.SyncProfile);
                if (issue == null)
                {
                    throw new Exception("JIRA issue " + issueKey + " linked with no TFS work item not found");
                }

                var workItem = tfsService.CreateTfsWorkItemFromIssue(issue, context, ref updatedIssueLinks, cancellationToken);
                // Both sides are re-read after creation, so PerformPairSynchronization and the
                // result use the stored state rather than the objects returned by creation.
                issue = jiraService.GetIssue(issueKey, context.SyncProfile);
                workItem = context.TfsConnector.GetItemsSource().GetItem(workItem.Id, cancellationToken).SynchronouslyGetResult();
                PerformPairSynchronization(workItem, issueKey, SynchronizationDirection.JiraToTfs, context, cancellationToken);

                return new IssueWorkItemPair(workItem, issue, false);
            }
            catch (Exception exception)
            {
                throw new SynchronizationException(SynchronizationDirection.JiraToTfs, exception);
            }
        }

        /// <summary>
        /// A new JiraSource is built on each call. Links are synchronized only for JiraToTfs and
        /// TfsToJira, and the work item returned by link synchronization replaces the one passed
        /// in. The issue model is loaded only after link synchronization, so it includes those
        /// changes.
        /// </summary>
        private void PerformPairSynchronization(IItem workItem, string issueKey, SynchronizationDirection direction, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var jiraSource = new JiraSource(context.SynchronizationProfile);

            if (direction == SynchronizationDirection.JiraToTfs || direction == SynchronizationDirection.TfsToJira)
            {
                var linksSynchronizer = new LinksSynchronizer(context, jiraSource);
                workItem = linksSynchronizer.Synchronize(context, issueKey, workItem, direction, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult().Item2;
            }

            var issueModel = jiraSource.GetIssueModel(issueKey, context);
            var pairForSynchronization = new PairForSynchronization(context, workItem, issueModel, commentsSynchronizer);

            pairForSynchronization.Synchronize(direction, context, cancellationToken).SynchronouslyGetResult();
        }
    }
}
