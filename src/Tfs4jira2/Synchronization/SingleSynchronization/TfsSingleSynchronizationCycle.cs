/*
 * Synchronizes TFS work items into Jira in one chained pipeline. Items to sync are read from the
 * TFS connector's source, filtered, paired with their Jira issues and joined by the items marked
 * for forced synchronization. The pairs are then checked again and synchronized one by one. The
 * constructor builds every step from the context's profile and the shared services, so each step
 * instance lives as long as the cycle. Every outcome, success or exception, is written to the
 * synchronization log.
 */
using log4net;
using System.Linq;
using System.Threading;
using LanguageExt;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Domain.Entity;
using synchronizer.Extensions;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Extensions;
using synchronizer.Tfs4jira2.Synchronization.Service;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class TfsSingleSynchronizationCycle
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSingleSynchronizationCycle));

        private readonly IItemsSource itemsSource;
        private readonly IJiraService jiraService;
        private readonly SkipWorkItems skipWorkItems;
        private readonly WorkItemFilter workItemFilter;
        private readonly DuplicateWorkItems duplicateWorkItems;
        private readonly WorkItemCustomField workItemCustomField;
        private readonly SynchronizationLog synchronizationLog;
        private readonly SimplePairSynchronizer simplePairSynchronizer;
        private readonly ReferencedIssue referencedIssue;
        private readonly WorkItemIssueRelation workItemIssueRelation;
        private readonly WorkItemDirectionOfSynchronization workItemDirectionOfSynchronization;
        private readonly ForcedSynchronization forcedSynchronization;
        private readonly TfsSubtaskFilter tfsSubtaskFilter;

        /// <summary>
        /// The items source and the profile-based steps are fixed here from this context, while
        /// Synchronize uses its own context argument only for the per-item calls.
        /// </summary>
        public TfsSingleSynchronizationCycle(SynchronizationContext context, SynchronizationService synchronizationService, ITfsService tfsService,
            IJiraService jiraService, IFilterService filterService, ISyncProfileService profileService, ICommentSynchronizationService commentsSynchronizer)
        {
            this.jiraService = jiraService;
            itemsSource = context.TfsConnector.GetItemsSource();
            workItemFilter = new WorkItemFilter(filterService, context.SyncProfile);
            skipWorkItems = new SkipWorkItems(synchronizationService);
            duplicateWorkItems = new DuplicateWorkItems();
            workItemCustomField = new WorkItemCustomField(context.SyncProfile);
            workItemIssueRelation = new WorkItemIssueRelation(context.SyncProfile);
            workItemDirectionOfSynchronization = new WorkItemDirectionOfSynchronization(synchronizationService);
            synchronizationLog = new SynchronizationLog(context.SyncProfile, profileService);
            simplePairSynchronizer = new SimplePairSynchronizer(jiraService, tfsService, commentsSynchronizer);
            referencedIssue = new ReferencedIssue(synchronizationLog, context.SyncProfile);
            forcedSynchronization = new ForcedSynchronization(synchronizationService, context, jiraService);
            tfsSubtaskFilter = new TfsSubtaskFilter(synchronizationService, context.SyncProfile);
        }

        public void Synchronize(SynchronizationContext context, CancellationToken cancellationToken)
        {
            // Forced items are appended after pairing, so they bypass the skip, custom-field and
            // subtask filters but still go through the duplicate, filter, relation, project and
            // direction checks. Some steps throw instead of returning false, for example on a
            // missing custom field or a mismatched issue link. The Match below receives each
            // element as either a synchronized pair or an exception. Count() enumerates the chain,
            // and that enumeration is what makes the synchronization and the log writes happen.
            int synchronizedCount = itemsSource.GetWorkItemsToSync(cancellationToken)
                .Filter(wi => skipWorkItems.ShouldKeep(wi, context, cancellationToken))
                .Filter(wi => workItemCustomField.VerifyCustomField(wi))
                .Filter(workItem => tfsSubtaskFilter.ShouldKeep(workItem, context, cancellationToken))
                .Select(wi => new IssueWorkItemPair(context, wi, jiraService, cancellationToken: cancellationToken))
                .Append(forcedSynchronization.GetWorkItemsMarkedForForcedSynchronization(cancellationToken))
                .Filter(pair => duplicateWorkItems.NotADuplicate(pair.TfsWorkItem))
                .Filter(pair => workItemFilter.NotInFilter(pair.TfsWorkItem))
                .Filter(pair => workItemIssueRelation.WorkItemIssueLinkIsCorrect(pair))
                .Filter(pair => referencedIssue.IssueInSyncedProject(pair))
                .Filter(pair => workItemDirectionOfSynchronization.NewerInTfs(pair, context))
                .Select(pair => pair.SynchronizeToJira(simplePairSynchronizer, context, cancellationToken))
                .CatchExceptions()
                .Select(either => either.Match(
                    syncPair =>
                    {
                        // A success is saved against the profile with the Jira issue and work item
                        // of the returned pair.
                        synchronizationLog.SaveSynchronizationSuccess(context.SyncProfile, syncPair.Issue, syncPair.TfsWorkItem);
                        return Unit.Default;
                    },
                    ex =>
                    {
                        // An error is saved from the exception alone; the wrapping exceptions
                        // thrown by the steps carry the work item or pair themselves.
                        synchronizationLog.SaveSyncError(ex);
                        return Unit.Default;
                    }))
                .Count();
            // Both Match branches return Unit, so this count includes items whose synchronization
            // ended in an error.
            Log.Debug($"Synchronized {synchronizedCount} workitems to issues.");
        }
    }
}
