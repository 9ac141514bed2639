/*
 * Decides whether a TFS work item may be synced to Jira based on its parent. The item is kept when
 * TFS-to-Jira subtask sync is off, when it has no parent, or when the parent's mapped issue type
 * lacks -skip-. Otherwise the rejection is logged at info level and added to the initial sync log
 * as Skipped.
 */
using System.Threading;
using log4net;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Extensions;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Caster;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class TfsSubtaskFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSubtaskFilter));
        private readonly IInitialSyncLogService initialSyncLogService;
        private readonly ISubtaskSynchronizationService subTasksSynchronizer;
        private readonly TfsIssueTypeCaster tfsIssueTypeCaster;

        public TfsSubtaskFilter(IInitialSyncLogService initialSyncLogService,
            ISubtaskSynchronizationService subTasksSynchronizer,
            TfsIssueTypeCaster tfsIssueTypeCaster)
        {
            this.initialSyncLogService = initialSyncLogService;
            this.subTasksSynchronizer = subTasksSynchronizer;
            this.tfsIssueTypeCaster = tfsIssueTypeCaster;
        }

        /// <summary>
        /// Builds the same dependencies from a SynchronizationService, so passing any other
        /// ISynchronizationService implementation throws InvalidCastException.
        /// </summary>
        public TfsSubtaskFilter(ISynchronizationService iSynchronizationService, SyncProfile syncProfile)
        {
            var synchronizationService = (SynchronizationService) iSynchronizationService;
            initialSyncLogService = synchronizationService.InitialSyncLogService;
            subTasksSynchronizer = synchronizationService.SubtasksSynchronizer;
            // Field metadata is fetched once here, for the caster.
            var jiraFieldsMeta = synchronizationService.JiraService.GetCachedFieldsMetadata(syncProfile);
            tfsIssueTypeCaster = new TfsIssueTypeCaster(jiraFieldsMeta, synchronizationService.TfsService);
        }

        public bool ShouldKeep(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            // With subtask sync off in this direction, no parent check runs and every item passes.
            if (AreSubtasksDisabledFromTfsToJira(context.SyncProfile))
            {
                return true;
            }

            Log.Debug($"Looking for parent of work item #{workItem.Id}.");
            var parent = subTasksSynchronizer.GetParentWorkItemWithoutSingleLevelCheck(workItem, context, cancellationToken)
                .SynchronouslyGetResult();

            // A null parent leaves no parent mapping to check, so the item is kept.
            if (parent == null)
            {
                return true;
            }

            Log.Debug($"Checking type mapping in parent #{parent.Id} for work item #{workItem.Id}.");
            var parentIssueType = tfsIssueTypeCaster.FromTFSWithAllowedSpecialValues(parent, false, context);

            // A null mapped type is kept; only a mapped value containing -skip- drops the item.
            if (IsIssueTypeNotSetAsSkip(parentIssueType))
            {
                return true;
            }

            CreateInitialSyncLogAndDisplayAsInfo(context.SyncProfile, $"Work item #{workItem.Id} cannot be synchronized because parent work item #{parent.Id} is mapped as -skip-.");
            return false;
        }

        private bool AreSubtasksDisabledFromTfsToJira(SyncProfile syncProfile)
        {
            // Counts as disabled unless the FromTFSToJIRA bit is set. Example: a direction holding
            // only FromJIRAToTFS ANDs to zero, which differs from FromTFSToJIRA, so this returns
            // true.
            return (syncProfile.SubtaskSyncDirection & SubtaskSyncDirection.FromTFSToJIRA) != SubtaskSyncDirection.FromTFSToJIRA;
        }

        private bool IsIssueTypeNotSetAsSkip(Newtonsoft.Json.Linq.JToken parentIssueType)
        {
            // ToString handles a string token or any other JSON shape; only text containing -skip-
            // counts as skip.
            return parentIssueType == null || !parentIssueType.ToString().Contains("-skip-");
        }

        private void CreateInitialSyncLogAndDisplayAsInfo(SyncProfile syncProfile, string logMessage)
        {
            Log.Info(logMessage);
            // The same message goes to the info log and, as a Skipped entry, to the profile's
            // initial sync log.
            initialSyncLogService.AddLog(syncProfile, InitialSyncLogService.InitialSyncLogType.Skipped,
                logMessage);
        }
    }
}
