/*
 * Runs one Jira-to-TFS pass. It loads the Jira issues to sync from the profile's last successful
 * scan, turns them into issue/work-item pairs, adds the pairs marked for forced synchronization,
 * filters them through a fixed chain of checks and pushes the survivors to TFS. The constructor
 * builds every check once around the shared profile and services. One SynchronizationLog is shared
 * by the cycle and ReferencedWorkItem, and DuplicateIssues keeps its seen keys across calls on the
 * same instance. Each outcome, success or error, is written to that log.
 */
using System;
using System.Linq;
using System.Threading;
using LanguageExt;
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Exceptions;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Extensions;
using synchronizer.Tfs4jira2.Synchronization.Service;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class JiraSingleSynchronizationCycle
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraSingleSynchronizationCycle));
        private readonly IJiraService jiraService;
        private readonly SkipIssues skipIssues;
        private readonly DuplicateIssues duplicateIssues;
        private readonly IssueFilter issueFilter;
        private readonly IssueCustomField issueCustomField;
        private readonly IssueWorkItemRelation issueWorkItemRelation;
        private readonly IssueDirectionOfSynchronization issueDirectionOfSynchronization;
        private readonly SynchronizationLog synchronizationLog;
        private readonly SimplePairSynchronizer simplePairSynchronizer;
        private readonly DisabledSubtasks disabledSubtasks;
        private readonly EnabledSubtasks enabledSubtasks;
        private readonly ReferencedWorkItem referencedWorkItem;
        private readonly ForcedSynchronization forcedSynchronization;

        /// <summary>
        /// Field metadata for IssueFilter is fetched once here and reused for every Synchronize
        /// call.
        /// </summary>
        public JiraSingleSynchronizationCycle(SynchronizationContext context,
            SynchronizationService synchronizationService, ITfsService tfsService,
            IJiraService jiraService, IFilterService filterService, ISyncProfileService profileService,
            ICommentSynchronizationService commentsSynchronizer,
            ISubtaskSynchronizationService subtasksSynchronizer)
        {
            this.jiraService = jiraService;
            skipIssues = new SkipIssues(jiraService, tfsService);
            duplicateIssues = new DuplicateIssues();
            issueFilter = new IssueFilter(filterService, jiraService.GetCachedFieldsMetadata(context.SyncProfile),
                context.SyncProfile);
            issueCustomField = new IssueCustomField(context.SyncProfile);
            issueWorkItemRelation = new IssueWorkItemRelation(context.SyncProfile);
            issueDirectionOfSynchronization = new IssueDirectionOfSynchronization(synchronizationService);
            synchronizationLog = new SynchronizationLog(context.SyncProfile, profileService);
            simplePairSynchronizer = new SimplePairSynchronizer(jiraService, tfsService, commentsSynchronizer);
            disabledSubtasks = new DisabledSubtasks(context.SyncProfile);
            enabledSubtasks = new EnabledSubtasks(subtasksSynchronizer, tfsService);
            referencedWorkItem = new ReferencedWorkItem(synchronizationLog, context.SyncProfile);
            forcedSynchronization = new ForcedSynchronization(synchronizationService, context, jiraService);
        }

        public void Synchronize(CancellationToken cancellationToken, SynchronizationContext context)
        {
            // The profile's LastSuccessfulScan is the starting point handed to the query.
            var issuesInJira = jiraService.GetAllIssuesToSync(context.SyncProfile.LastSuccessfulScan, context);
            // Order matters. The issue-type skip and the custom-field check run before pair
            // construction, whose constructor reads that field, and forced pairs are appended
            // after them, so forced pairs bypass both. The duplicate check follows the append, so
            // a forced issue that the query also returned is synced once, with the query's copy
            // coming first. Checks that throw instead of returning false, such as
            // VerifyCustomField and IssueWorkItemLinkIsCorrect, reach the error branch below.
            var synchronizationCount = issuesInJira
                .Filter(issue => skipIssues.ShouldKeep(issue, context, cancellationToken))
                .Filter(issue => issueCustomField.VerifyCustomField(issue))
                .Select(issue => new IssueWorkItemPair(context, issue, jiraService, false, cancellationToken))
                .Append(forcedSynchronization.GetIssuesMarkedForForcedSynchronization(cancellationToken))
                .Filter(pair => duplicateIssues.NotADuplicate(pair.Issue))
                .Filter(pair => issueFilter.NotInFilter(pair.Issue))
                .Filter(pair => disabledSubtasks.NotASubtaskForDisabledSubtaskSync(pair.Issue))
                .Filter(pair => enabledSubtasks.ParentInSyncedProjectForSubtasks(pair.Issue, context, cancellationToken))
                .Filter(pair => issueWorkItemRelation.IssueWorkItemLinkIsCorrect(pair))
                .Filter(pair => referencedWorkItem.WorkItemInSyncedProject(pair))
                .Filter(pair => issueDirectionOfSynchronization.NewerInJira(pair, context))
                .Select(pair => pair.SynchronizeToTfs(simplePairSynchronizer, context, cancellationToken))
                .CatchExceptions()
                .Select(either =>
                    either.Match(
                        syncPair =>
                        {
                            // Logs the pair returned by the synchronizer, not the input pair.
                            synchronizationLog.SaveSynchronizationSuccess(context.SyncProfile, syncPair.Issue,
                                syncPair.TfsWorkItem);
                            return Unit.Default;
                        },
                        ex =>
                        {
                            // Errors are logged as entries and the pass continues with the next
                            // item.
                            synchronizationLog.SaveSyncError(ex);
                            return Unit.Default;
                        })
                ).Count();

            // The count includes failed items too, since every Either maps to one Unit.
            Log.Debug($"Synchronized {synchronizationCount} issues to workitems.");
        }
    }
}
