/*
 * Runs an initial bulk synchronization between JIRA issues and TFS work items, at most ten items
 * per call to InitialSynchronize. Each call reads the profile's direction and status and runs one
 * of two phases. The remove phase deletes and unlinks existing counterparts of linked items; the
 * create phase synchronizes unlinked items and updates or skips linked ones. The call then checks
 * the stop, license, error and evaluation limits and saves the profile. Progress lives in counters
 * on the saved SyncProfile, while key and id lists, read-only JIRA statuses and stop requests are
 * held in memory by profile Guid.
 */
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Extensions;
using synchronizer.Helpers;
using synchronizer.Services.Analytics;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Tfs4jira2.Synchronization.Initial;
using synchronizer.Tfs4jira2.Synchronization.SingleSynchronization;
using synchronizer.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Unity;
using System.Net;
using LanguageExt.UnsafeValueAccess;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    public class InitialSynchronizationService : IInitialSynchronizationService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InitialSynchronizationService));

        /// <summary>
        /// Used to store which workitems should be synced per profile
        /// because the mapping from a profile to a synchronization is being done using the Guid of a synchronization.
        /// </summary>
        private readonly Dictionary<Guid, List<int>> _initialSyncWorkItemsIds = new Dictionary<Guid, List<int>>();

        /// <summary>
        /// Used to store which issues should be synced per profile
        /// because the mapping from a profile to a synchronization is being done using the Guid of a synchronization.
        /// </summary>
        private readonly Dictionary<Guid, List<string>> _initialSyncIssueKeys = new Dictionary<Guid, List<string>>();

        /// <summary>
        /// JIRA status names per profile Guid that block removal and creation for an issue; the
        /// JIRA-to-TFS phases index this with [] rather than TryGetValue, so
        /// SetJiraReadOnlyStatuses must have run for the profile's Guid or those phases throw
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Guid, List<string>> _initialSyncJiraReadOnlyStatuses = new Dictionary<Guid, List<string>>();


        /// <summary>
        /// Profile Guids, as strings, whose stop was requested; an entry is consumed, and removed,
        /// by the next InitialSynchronize call for that profile.
        /// </summary>
        private readonly List<string> _initialSyncProfilesToStop = new List<string>();
        /// <summary>
        /// Reads the linked JIRA issue key from a TFS work item as an option value, None when the
        /// work item has no link; used by both TFS-to-JIRA phases.
        /// </summary>
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster = new TfsSynchronizedIssueCaster();

        /// <summary>
        /// Cap on items synchronized in the current direction when the license is an evaluation one
        /// and the profile is not OnDemandJira; reaching it stops the run with
        /// StoppedEvaluationLimit.
        /// </summary>
        public const int EVALUATION_LICENSE_SYNCHRONIZED_ITEMS_LIMIT = 30;

        /// <summary>
        /// Gets or sets the JIRA service.
        /// </summary>
        /// <value>The JIRA service.</value>
        public IJiraService JiraService { get; set; }

        /// <summary>
        /// Gets or sets the TFS service.
        /// </summary>
        /// <value>The TFS service.</value>
        public ITfsService TfsService { get; set; }

        /// <summary>
        /// Gets or sets the profile service.
        /// </summary>
        /// <value>The profile service.</value>
        public ISyncProfileService ProfileService { get; set; }

        /// <summary>
        /// Gets or sets the synchronization service.
        /// </summary>
        /// <value>The synchronization service.</value>
        public ISynchronizationService SynchronizationService { get; set; }

        public IInitialSyncLogService InitialSyncLogService { get; set; }

        public IFilterService FilterService { get; set; }
        public ILicenseService LicenseService { get; set; }

        public JiraSprintsService JiraSprintsService { get; set; }

        /// <summary>
        /// Only the setter is public, so the value can be assigned from outside but is read only
        /// here, by the two ResyncUpdate paths that update an existing pair.
        /// </summary>
        public Tfs4jira2.Synchronization.Initial.InitialSynchronizationPairSynchronizer InitialSynchronizationPairSync { private get; set; }
        /// <summary>
        /// Unity's Dependency attribute marks this property for property injection when the service
        /// is resolved through the container.
        /// </summary>
        [Dependency]
        public IInitialSynchronizationAnalyticsService InitialSynchronizationAnalyticsService { get; set; }

        /// <summary>
        /// Synchronize up to the next 10 items of the profile.
        /// The status and other features are used to determine which items still need to be synchronized.
        /// All information and state of the initial synchronization can be found in the profile.
        /// 
        /// Each time an item is done synchronizing, the status returned from the current sync method (Jira or TFS)
        /// is compared to see whether we should change the status of the initial sync overall status.
        /// The reason we first do counterparts removal and then creation is to make sure all mappings are unique(one to one) when we create new counterparts in second part.
        /// </summary>
        public void InitialSynchronize(SynchronizationContext context, CancellationToken cancellationToken)
        {
            // Captured once so every analytics event sent below reports the same direction; the
            // phase methods change status and counters but never the direction.
            var initialySynchronizationDirection = context.SyncProfile.InitialSyncDirection;
            // A pending stop request wins over every other check, including the license check, and
            // is removed here so it fires once; StopInitialSync must pass the Guid in the same
            // string form that Guid.ToString() produces or this never matches.
            if (_initialSyncProfilesToStop.Contains(context.SyncProfile.Guid.ToString())) // if profile contains identifier (profile's Guid) then stop initial synchronization
            {
                context.SyncProfile.StopInitialSync();
                _initialSyncProfilesToStop.Remove(context.SyncProfile.Guid.ToString());
                ProfileService.Save(context.SyncProfile);
                InitialSynchronizationAnalyticsService.SendSynchronizationStoppedEvent(context.SyncProfile.GetInitialSyncDuration(), initialySynchronizationDirection, GetInitialSyncNumberOfItemsSynchronized(context.SyncProfile));
                return;
            }

            // The license is read before any phase runs so an invalid license halts the run
            // without touching any items in this call.
            var license = this.LicenseService.GetLicense(context.SyncProfile);

            // Only a run that is still in progress is stopped here; a finished or already stopped
            // profile falls through, and the phase branches below match only the two Running
            // statuses, so no items are touched.
            if (context.SyncProfile.IsInitialSyncInProgress && !license.IsLicenseValid)
            {
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedLicenseInvalid;

                Log.Info($"Initial Synchronization for profile '{context.SyncProfile.Name}' has stopped because your license is not valid");

                ProfileService.Save(context.SyncProfile);
                InitialSynchronizationAnalyticsService.SendSynchronizationInvalidLicenseEvent(context.SyncProfile.GetInitialSyncDuration(), initialySynchronizationDirection, GetInitialSyncNumberOfItemsSynchronized(context.SyncProfile));

                return;
            }

            // Exactly one phase runs per call, chosen by direction and status together; if the
            // status matches none of the four branches no items are touched, but the limit checks
            // and the final save below still run.
            if (context.SyncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs && context.SyncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase)
            {
                // first remove all TFS counterparts to JIRA issues (TFS work items), excluding new ones to add.
                RemoveCounterpartsOfJiraIssues(context, cancellationToken);
            }
            else if (context.SyncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs && context.SyncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningCreatePhase)
            {
                // continue to create new counterparts - TFS WIs from JIRA issues
                InitialSynchronizeJiraToTfs(context, cancellationToken);
            }
            else if (context.SyncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira && context.SyncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase)
            {
                // first remove all JIRA counterparts to TFS work items (JIRA issues), excluding new ones to add.
                RemoveCounterpartsOfTfsWorkItems(context, cancellationToken);
            }
            else if (context.SyncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira && context.SyncProfile.InitialSyncStatus == InitialSynchronizationStatus.RunningCreatePhase)

            {
                // continue to create new counterparts - JIRA issues from TFS WIs
                InitialSynchronizeTfsToJira(context, cancellationToken);
            }

            // Only the error counter of the current direction counts toward the limit; for example
            // JiraToTfs with 10 issue errors and 3 work item errors gives 10 + 0, which reaches
            // the limit.
            var jiraIssuesWithErrors = context.SyncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs ? context.SyncProfile.InitialSyncIssuesErrors : 0;
            var workItemsWithErrors = context.SyncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira ? context.SyncProfile.InitialSyncWorkItemsErrors : 0;

            // The flag is recomputed and stored on the profile on every call, so it also clears if
            // the counters are later reset.
            context.SyncProfile.InitialSyncErrorsLimitReached = jiraIssuesWithErrors + workItemsWithErrors >= 10;

            // Read after the phase ran, so a phase that just set StoppedDone ends the run in this
            // same call; the errors check comes first, so a run that finishes with 10 or more
            // errors ends as StoppedErrorsLimit rather than StoppedDone.
            var allItemsProcessed = !context.SyncProfile.IsInitialSyncInProgress;
            if (context.SyncProfile.InitialSyncErrorsLimitReached)
            {
                // Max error count reached -- stop initial synchronization.
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedErrorsLimit;

                Log.Info($"Initial Synchronization for profile '{context.SyncProfile.Name}' has stopped.");

                ProfileService.Save(context.SyncProfile);
                InitialSynchronizationAnalyticsService.SendSynchronizationLimitReachedEvent(context.SyncProfile.GetInitialSyncDuration(), initialySynchronizationDirection, GetInitialSyncNumberOfItemsSynchronized(context.SyncProfile));

                return;
            }
            else if (allItemsProcessed)
            {
                // All items are processed -- stop initial synchronization with Done status.
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;

                Log.Info($"Initial Synchronization for profile '{context.SyncProfile.Name}' has ended.");

                ProfileService.Save(context.SyncProfile);
                InitialSynchronizationAnalyticsService.SendSynchronizationSuccessEvent(context.SyncProfile.GetInitialSyncDuration(), initialySynchronizationDirection, GetInitialSyncNumberOfItemsSynchronized(context.SyncProfile));

                return;
            }
            else if (context.SyncProfile.IsInitialSyncInProgress && !context.SyncProfile.OnDemandJira && license.IsEvaluation)
            {
                // Counts only successful synchronizations of the current direction: with an
                // evaluation license and 30 work items synchronized in TfsToJira, 0 + 30 >= 30
                // stops the run even if items remain.
                var jiraSynchronizedItems = context.SyncProfile.InitialSyncDirection == SynchronizationDirection.JiraToTfs ? context.SyncProfile.InitialSyncIssuesSynchronized : 0;
                var wiSynchronizedItems = context.SyncProfile.InitialSyncDirection == SynchronizationDirection.TfsToJira ? context.SyncProfile.InitialSyncWorkItemsSynchronized : 0;

                if (jiraSynchronizedItems + wiSynchronizedItems >= EVALUATION_LICENSE_SYNCHRONIZED_ITEMS_LIMIT)
                {
                    context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedEvaluationLimit;

                    Log.Info($"Initial Synchronization for profile '{context.SyncProfile.Name}' has stopped because of limitation of evaluation license.");

                    ProfileService.Save(context.SyncProfile);
                    InitialSynchronizationAnalyticsService.SendSynchronizationEvaluationLicenseLimitEvent(context.SyncProfile.GetInitialSyncDuration(), initialySynchronizationDirection, GetInitialSyncNumberOfItemsSynchronized(context.SyncProfile));

                    return;
                }

            }

            // Reached when no stop condition applied; this save keeps the counters and status
            // changed by the phase so the next call continues from the next batch.
            ProfileService.Save(context.SyncProfile);
        }

        /// <summary>
        /// Picks the synchronized counter that matches the direction for analytics events; a
        /// direction other than the two checked yields 0.
        /// </summary>
        private static int GetInitialSyncNumberOfItemsSynchronized(SyncProfile profile)
        {
            var result = 0;

            if (profile.InitialSyncDirection == SynchronizationDirection.JiraToTfs)
            {
                result = profile.InitialSyncIssuesSynchronized;
            }

            if (profile.InitialSyncDirection == SynchronizationDirection.TfsToJira)
            {
                result = profile.InitialSyncWorkItemsSynchronized;
            }

            return result;
        }

        /// <summary>
        /// Only records the request; the stop is applied at the start of the next
        /// InitialSynchronize call for that profile, and a repeated request for the same Guid is
        /// not added twice.
        /// </summary>
        public void StopInitialSync(string guid)
        {
            if (!_initialSyncProfilesToStop.Contains(guid))
            {
                _initialSyncProfilesToStop.Add(guid);
            }
        }

        /// <summary>
        /// Replaces any earlier list for the Guid; the JIRA-to-TFS phases need this entry to exist
        /// before they run.
        /// </summary>
        public void SetJiraReadOnlyStatuses(Guid guid, List<string> statuses)
        {
            _initialSyncJiraReadOnlyStatuses[guid] = statuses;
        }

        /// <summary>
        /// Remove all TFS counterparts to JIRA issues, excluding new ones to add.
        /// </summary>
        /// <param name="context">The synchronization context.</param>
        private void RemoveCounterpartsOfJiraIssues(SynchronizationContext context, CancellationToken cancellationToken)
        {
            // Returns the next window of up to ten issues, positioned by
            // InitialSyncIssuesProcessed, so each call removes one batch.
            var issuesSubset = GetIssuesSubsetToSynchronize(context);

            // If there is no subset, it means that there are no issues left to synchronize.
            // -- We switch to the CreatePhase status and return. The removal phase is done!
            if (!issuesSubset.Any())
            {
                // Resetting the processed counter lets the create phase walk the same cached key
                // list from its first key; InitialSyncIssuesTotal is kept, so the list is not
                // refetched while it is still in memory.
                context.SyncProfile.InitialSyncIssuesProcessed = 0;
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.RunningCreatePhase;
                return;
            }

            var fieldsMetadata = JiraService.GetCachedFieldsMetadata(context.SyncProfile);
            // Items are first reduced by the skip rules, then by the profile's filters; only what
            // survives both can have its counterpart removed.
            var skippedIssuesAdaptor = new SkippedIssuesAdaptorTillInitialSyncIsRefactored(new SkipIssues(this.JiraService, this.TfsService));
            var filteredIssues = FilterService.FilterIssues(context.SyncProfile, fieldsMetadata, skippedIssuesAdaptor.RemoveIssuesToSkip(issuesSubset, context, cancellationToken));

            // Issues dropped by skipping or filtering are counted as processed here, and each
            // remaining issue is counted in the loop, so the counter advances by the full batch
            // size: a batch of 10 with 7 filtered issues adds 3 now and 7 below.
            context.SyncProfile.InitialSyncIssuesProcessed += issuesSubset.Count() - filteredIssues.Count();

            Log.Debug("Removing counterparts for all synchronized JIRA issues.");

            // This removing loop doesn't include issues which need to be transferred to TFS (counterpart creation).
            foreach (var issue in filteredIssues)
            {
                var issueKey = issue["key"].Value<string>();
                var issueStatusName = issue["fields"]["status"]["name"].Value<string>();
                var linkedWorkItemId = JiraService.GetTfsWorkItemIdFromIssue(issue, context.SyncProfile);

                // Issues without a linked work item are only counted; nothing needs removing for
                // them.
                if (!string.IsNullOrEmpty(linkedWorkItemId))
                {
                    // An issue whose status is read-only keeps its linked work item and is still
                    // counted as processed.
                    if (!_initialSyncJiraReadOnlyStatuses[context.SyncProfile.Guid].Contains(issueStatusName))
                    {
                        Log.DebugFormat("Initial synchronization: JIRA issue {0} is already paired with TFS work item #{1} and synchronization mode is ResyncCreate -- trying to unlink, remove existing TFS work item and create a new TFS work item", issueKey, linkedWorkItemId);
                        // A failure here that the helper does not catch is not caught in this loop
                        // either, so it leaves InitialSynchronize before the profile is saved.
                        RemoveAndUnlinkTfsWorkItemLinkedToJiraIssue(issueKey, linkedWorkItemId, context, cancellationToken);

                        this.InitialSyncLogService.AddLog(context.SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Synchronized, $"TFS work item #{linkedWorkItemId} was removed and unlinked from JIRA issue {issueKey}.");
                    }

                }

                context.SyncProfile.InitialSyncIssuesProcessed++;
            }
        }

        /// <summary>
        /// Deletes the TFS counterpart and clears both sides of the link. A missing work item or a
        /// failure deleting comment mappings is logged and ignored, so the JIRA issue is still
        /// unlinked in those cases. A linked id that is not a number makes int.Parse throw
        /// FormatException, which is not caught here.
        /// </summary>
        private void RemoveAndUnlinkTfsWorkItemLinkedToJiraIssue(string issueKey, string linkedWorkItemId, SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                var workItemId = int.Parse(linkedWorkItemId.NullableToString());
                // The work item is unlinked before it is deleted through the connector's sink; if
                // UnlinkWorkItem throws ItemNotFoundException the delete is not attempted.
                TfsService.UnlinkWorkItem(workItemId, context, cancellationToken);
                context.TfsConnector.GetItemsSink().Delete(workItemId, cancellationToken).SynchronouslyGetResult();
            }
            catch (ItemNotFoundException)
            {
                Log.DebugFormat("Initial synchronization: TFS work item issue {0} linked to JIRA issue {1} not found -- processing anyway", linkedWorkItemId, issueKey);
            }

            try
            {
                // Any exception from removing comment mappings is swallowed so the final unlink
                // still runs.
                JiraService.DeleteCommentMappingFor(issueKey, context.SyncProfile);
            }
            catch (Exception)
            {
                Log.DebugFormat("Initial synchronization: Could not remove comments mappings from issue {0} -- processing anyway", issueKey);
            }

            JiraService.UnlinkIssue(issueKey, context.SyncProfile);
        }

        /// <summary>
        /// Continue to create new counterparts - TFS WIs from JIRA issues
        /// </summary>
        /// <param name="context">The synchronization context.</param>
        private void InitialSynchronizeJiraToTfs(SynchronizationContext context, CancellationToken cancellationToken)
        {
            // Uses the same paging as the remove phase; after that phase reset the processed
            // counter, this starts again from the first key.
            var issuesSubset = GetIssuesSubsetToSynchronize(context);

            // If there is no subset, it means that there are no issues left to synchronize.
            // -- We switch to the Done status and return. The synchronization is done!
            if (!issuesSubset.Any())
            {
                // An empty window means the processed counter has passed the end of the key list,
                // so the run is finished.
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                return;
            }

            var fieldsMetadata = JiraService.GetCachedFieldsMetadata(context.SyncProfile);
            var skippedIssuesAdaptor = new SkippedIssuesAdaptorTillInitialSyncIsRefactored(new SkipIssues(this.JiraService, this.TfsService));
            var filteredIssues = FilterService.FilterIssues(context.SyncProfile, fieldsMetadata, skippedIssuesAdaptor.RemoveIssuesToSkip(issuesSubset, context, cancellationToken));

            // Skipped and filtered issues are counted as processed up front, the same way as in
            // the remove phase.
            context.SyncProfile.InitialSyncIssuesProcessed += issuesSubset.Count() - filteredIssues.Count();

            Log.Debug($"Performing initial JIRA -> TFS synchronization (mode = {context.SyncProfile.InitialSyncMode}, IssuesProcessed={context.SyncProfile.InitialSyncIssuesProcessed}, IssuesTotal={context.SyncProfile.InitialSyncIssuesTotal})");

            // Filled with keys of issues that were synchronized as part of another issue's
            // synchronization. The Where below is evaluated lazily during the foreach, so keys
            // added while the loop runs cause later issues in the same batch to be passed over.
            // Passed-over issues are not counted by this loop.
            var alreadyProcessedIssueKeys = new HashSet<string>();
            foreach (var issue in filteredIssues.Where(issue => !alreadyProcessedIssueKeys.Contains(issue["key"].Value<string>())))
            {
                // Stops as soon as the processed count reaches the total; the upfront count of
                // filtered issues can make this true before the batch is exhausted.
                if (context.SyncProfile.InitialSyncIssuesProcessed >= context.SyncProfile.InitialSyncIssuesTotal)
                {
                    context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                    return;
                }

                var issueKey = issue["key"].Value<string>();
                var issueStatusName = issue["fields"]["status"]["name"].Value<string>();
                var linkedWorkItemId = JiraService.GetTfsWorkItemIdFromIssue(issue, context.SyncProfile);

                Log.DebugFormat("Initial synchronization: processing JIRA issue {0} (linked work item id={1}, status={2})", issueKey, linkedWorkItemId, issueStatusName);

                // Read-only issues are logged as skipped and counted as processed without
                // synchronizing anything.
                if (_initialSyncJiraReadOnlyStatuses[context.SyncProfile.Guid].Contains(issueStatusName))
                {
                    var message = $"Issue {issueKey} was skipped because status {issueStatusName} is selected as read-only in JIRA.";

                    this.InitialSyncLogService.AddLog(context.SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, message);

                    Log.Info(message);
                    context.SyncProfile.InitialSyncIssuesProcessed++;
                    continue;
                }

                try
                {
                    ISet<string> itemsToAddForRemovalFromQueue;
                    // A missing link id means a new TFS work item is created; a present one means
                    // an update or a skip, depending on the mode.
                    if (string.IsNullOrEmpty(linkedWorkItemId))
                    {
                        itemsToAddForRemovalFromQueue = ProcessUnlinkedIssue(context, issueKey, cancellationToken);
                    }
                    else
                    {
                        itemsToAddForRemovalFromQueue = ProcessLinkedIssue(context, issueKey, linkedWorkItemId, cancellationToken);
                    }

                    // Issue keys returned by the helpers join the set consulted by the Where
                    // above, so those issues are not processed a second time in this batch.
                    alreadyProcessedIssueKeys.UnionWith(itemsToAddForRemovalFromQueue);
                }
                catch (Exception exception)
                {
                    InitialSynchronizationAnalyticsService.SendSynchronizationErrorEvent(ExceptionUtil.GetInnerException(exception), SynchronizationDirection.JiraToTfs);
                    this.InitialSyncLogService.AddGenericErrorForIssue(context.SyncProfile, issueKey);

                    context.SyncProfile.InitialSyncIssuesErrors++;
                    Log.Error(exception);
                }

                // Reached after success, a failed synchronization that returned null and a caught
                // exception alike, so every handled issue advances the window exactly once.
                context.SyncProfile.InitialSyncIssuesProcessed++;
            }
        }

        /// <summary>
        /// Fetches the full list of issue keys when the profile's total is 0 or the list is not
        /// cached for this Guid, then slices it by the processed counter. For example, with 25 keys
        /// and 20 processed, from is 20 and count is 5; with 30 processed, from is clamped to 25
        /// and count is 0, so the result is empty. The key slice is copied with ToArray, but the
        /// Select is lazy, so each enumeration of the result calls GetIssue for every key again.
        /// </summary>
        private IEnumerable<JToken> GetIssuesSubsetToSynchronize(SynchronizationContext context)
        {
            if (context.SyncProfile.InitialSyncIssuesTotal == 0 || !_initialSyncIssueKeys.ContainsKey(context.SyncProfile.Guid))
            {
                // Refetching also replaces the total, so a profile restarted with a zero total
                // gets a fresh key list for its start and finish times.
                _initialSyncIssueKeys[context.SyncProfile.Guid] = JiraService.GetAllIssuesToSyncKeys(context.SyncProfile.InitialSyncJiraToTfsStartTime, context.SyncProfile.InitialSyncJiraToTfsFinishTime, context).ToList();
                context.SyncProfile.InitialSyncIssuesTotal = _initialSyncIssueKeys[context.SyncProfile.Guid].Count;
            }

            var from = Math.Min(context.SyncProfile.InitialSyncIssuesProcessed, _initialSyncIssueKeys[context.SyncProfile.Guid].Count);
            var count = Math.Min(_initialSyncIssueKeys[context.SyncProfile.Guid].Count - from, 10);

            return _initialSyncIssueKeys[context.SyncProfile.Guid].GetRange(from, count).ToArray().Select(key => JiraService.GetIssue(key, context.SyncProfile));
        }

        private ISet<string> ProcessUnlinkedIssue(SynchronizationContext context, string issueKey, CancellationToken cancellationToken)
        {
            Log.DebugFormat("Initial synchronization: JIRA issue {0} is unpaired -- trying to create a new TFS work item", issueKey);

            // A null result from SynchronizeIssue counts as not synchronized and yields an empty
            // set, but the caller still counts the issue as processed.
            if (SynchronizationService.SynchronizeIssue(issueKey, context, out var synchronizedIssuesAndWorkItemsPairList, cancellationToken) != null)
            {
                context.SyncProfile.InitialSyncIssuesSynchronized++;

                // Item1 of each returned pair is a JIRA issue key; these are the issues that were
                // synchronized together with this one.
                return new HashSet<string>(synchronizedIssuesAndWorkItemsPairList.Select(pair => pair.Item1));
            }

            return new HashSet<string>();
        }

        private ISet<string> ProcessLinkedIssue(SynchronizationContext context, string issueKey, string linkedWorkItemId, CancellationToken cancellationToken)
        {
            // Only ResyncUpdate updates an existing pair; every other mode leaves linked issues
            // untouched and logs them as skipped.
            if (context.SyncProfile.InitialSyncMode == InitialSynchronizationMode.ResyncUpdate)
            {
                return ProcessLinkedIssueInResyncUpdateMode(context, issueKey, linkedWorkItemId, cancellationToken);
            }
            else
            {
                var message = $"Issue {issueKey} was skipped because it's already linked with TFS work item #{linkedWorkItemId}.";

                Log.Info(message);

                this.InitialSyncLogService.AddLog(context.SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, message);

                return new HashSet<string>();
            }
        }

        private ISet<string> ProcessLinkedIssueInResyncUpdateMode(SynchronizationContext context, string issueKey, string linkedWorkItemId, CancellationToken cancellationToken)
        {
            Log.DebugFormat("Initial synchronization: JIRA issue {0} is already paired with TFS work item #{1} and synchronization mode is ResyncUpdate -- trying to update the work item", issueKey, linkedWorkItemId);

            // Updates the existing pair from the JIRA side; the returned pairs name the other
            // issues that were synchronized along with it.
            var synchronizedIssuesAndWorkItemsPairList = InitialSynchronizationPairSync.SynchronizePair(issueKey, linkedWorkItemId, true, context, cancellationToken, SynchronizationDirection.JiraToTfs);

            context.SyncProfile.InitialSyncIssuesSynchronized++;

            var alreadyProcessedIssues = new HashSet<string>(synchronizedIssuesAndWorkItemsPairList.Select(pair => pair.Item1));
            // The issue itself is added so it cannot be handled again in this batch.
            alreadyProcessedIssues.Add(issueKey);

            return alreadyProcessedIssues;
        }

        /// <summary>
        /// Remove all counterparts of TFS work items: JIRA issues.
        /// </summary>
        /// <param name="context">The synchronization context.</param>
        private void RemoveCounterpartsOfTfsWorkItems(SynchronizationContext context, CancellationToken cancellationToken)
        {
            // Same paging scheme as the JIRA side, but over TFS work item ids, positioned by
            // InitialSyncWorkItemsProcessed.
            var workitemsSubset = GetWorkItemsSubsetToSynchronize(context, cancellationToken);

            // If there is no subset, it means that there are no work items left to synchronize.
            // -- We switch to the CreatePhase status and return. The removal phase is done!
            if (!workitemsSubset.Any())
            {
                // Resets only the processed counter; the cached id list and total are kept, so the
                // create phase restarts from the first work item.
                context.SyncProfile.InitialSyncWorkItemsProcessed = 0;
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.RunningCreatePhase;
                return;
            }

            var filteredWorkItems = FilterWorkItemsToProcess(context, workitemsSubset, cancellationToken);

            // Skipped or filtered work items are counted now and each remaining one in the loop,
            // so the counter advances by the whole batch.
            context.SyncProfile.InitialSyncWorkItemsProcessed += workitemsSubset.Count() - filteredWorkItems.Count();

            Log.Debug("Removing counterparts for all synchronized TFS work items.");

            // This removing loop doesn't include work items which need to be transferred to JIRA (counterpart creation).
            foreach (var workItem in filteredWorkItems)
            {
                var linkedIssueKey = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, context.SyncProfile);
                // Unlike the JIRA side, no read-only status is checked here; every linked work
                // item that survives filtering has its JIRA issue removed.
                if (linkedIssueKey.IsSome)
                {
                    Log.DebugFormat("Initial synchronization: TFS work item #{0} is already paired with JIRA issue {1} and synchronization mode is ResyncCreate -- trying to unlink and remove exsting JIRA issue", workItem.Id, linkedIssueKey);
                    RemoveAndUnlinkJiraIssueLinkedToTfsWorkItem(workItem.Id, linkedIssueKey.ValueUnsafe(), context, cancellationToken);

                    this.InitialSyncLogService.AddLog(context.SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Synchronized, $"JIRA issue {linkedIssueKey.ValueUnsafe()} was removed and unlinked from TFS work item #{workItem.Id}.");
                }

                context.SyncProfile.InitialSyncWorkItemsProcessed++;
            }
        }

        /// <summary>
        /// Filter out the work items which do not need to be processed.
        /// </summary>
        private IEnumerable<IItem> FilterWorkItemsToProcess(SynchronizationContext context, IEnumerable<IItem> workitemsSubset, CancellationToken cancellationToken)
        {
            // Applied last, after the skip rules and the profile filters, so only work items the
            // subtask filter keeps are processed.
            var subtaskFilter = new TfsSubtaskFilter(SynchronizationService, context.SyncProfile);

            return FilterService.FilterWorkItems(context.SyncProfile, SynchronizationService.RemoveWorkitemsToSkip(workitemsSubset, context, cancellationToken))
                .Filter(workItem => subtaskFilter.ShouldKeep(workItem, context, cancellationToken));
        }

        /// <summary>
        /// The JIRA issue is unlinked and then deleted; a not-found, forbidden or other web error
        /// is logged and ignored, so the TFS link is cleared in all of those cases. If UnlinkIssue
        /// itself throws one of these, DeleteIssue is not attempted, and any other exception type
        /// propagates before the TFS unlink.
        /// </summary>
        private void RemoveAndUnlinkJiraIssueLinkedToTfsWorkItem(int workItemId, string linkedIssueKey, SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                JiraService.UnlinkIssue(linkedIssueKey, context.SyncProfile);
                JiraService.DeleteIssue(linkedIssueKey, context.SyncProfile);
            }
            catch (HttpNotFoundException)
            {
                Log.DebugFormat("Initial synchronization: JIRA issue {0} linked to TFS work item {1} not found -- processing anyway", linkedIssueKey, workItemId);
            }
            catch (HttpForbiddenException)
            {
                Log.DebugFormat("Initial synchronization: JIRA issue {0} linked to TFS work item {1} cannot be deleted (forbidden) -- processing anyway", linkedIssueKey, workItemId);
            }
            catch (WebException exception)
            {
                Log.DebugFormat("Initial synchronization: Error while removing JIRA issue {0} linked to TFS work item {1}: {2} -- processing anyway", linkedIssueKey, workItemId, exception.Message);
            }

            TfsService.UnlinkWorkItem(workItemId, context, cancellationToken);
        }

        /// <summary>
        /// Continue to create new counterparts - JIRA issues from TFS WIs
        /// </summary>
        /// <param name="context">The synchronization context.</param>
        private void InitialSynchronizeTfsToJira(SynchronizationContext context, CancellationToken cancellationToken)
        {
            // Same window as the remove phase; after that phase reset the counter, this starts
            // again from the first id.
            var workitemsSubset = GetWorkItemsSubsetToSynchronize(context, cancellationToken);

            // If there is no subset, it means that there are no work items left to synchronize.
            // -- We switch to the Done status and return. The synchronization is done!
            if (!workitemsSubset.Any())
            {
                context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                return;
            }

            var workItemsFilteredBySubtask = FilterWorkItemsToProcess(context, workitemsSubset, cancellationToken);

            // Skipped and filtered work items are counted as processed up front, as on the JIRA
            // side.
            context.SyncProfile.InitialSyncWorkItemsProcessed += workitemsSubset.Count() - workItemsFilteredBySubtask.Count();

            Log.DebugFormat("Performing initial TFS -> JIRA synchronization (mode = {0})", context.SyncProfile.InitialSyncMode.ToString());

            // Holds ids of work items synchronized as part of another item; the lazy Where skips
            // them later in this batch without counting them.
            var alreadyProcessedWorkItemIds = new HashSet<int>();

            foreach (var workItem in workItemsFilteredBySubtask.Where(workItem => !alreadyProcessedWorkItemIds.Contains(workItem.Id)))
            {
                // Stops as soon as the processed count reaches the total, which the upfront count
                // can make true before the batch ends.
                if (context.SyncProfile.InitialSyncWorkItemsProcessed >= context.SyncProfile.InitialSyncWorkItemsTotal)
                {
                    context.SyncProfile.InitialSyncStatus = InitialSynchronizationStatus.StoppedDone;
                    return;
                }

                var workItemId = workItem.Id;
                var linkedIssueKey = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, context.SyncProfile);

                Log.DebugFormat("Initial synchronization: processing TFS work item #{0} (linked work issue key={1})", workItemId, linkedIssueKey);

                try
                {
                    ISet<int> itemsToAddForRemovalFromQueue;
                    // None means the work item has no JIRA counterpart yet, so a new issue is
                    // created; otherwise the mode decides between update and skip.
                    if (linkedIssueKey.IsNone)
                    {
                        itemsToAddForRemovalFromQueue = ProcessUnlinkedWorkItem(context, workItemId, cancellationToken);
                    }
                    else
                    {
                        itemsToAddForRemovalFromQueue = ProcessLinkedWorkItem(context, workItemId, linkedIssueKey.ValueUnsafe(), cancellationToken);
                    }

                    alreadyProcessedWorkItemIds.UnionWith(itemsToAddForRemovalFromQueue);
                }
                catch (Exception exception)
                {
                    InitialSynchronizationAnalyticsService.SendSynchronizationErrorEvent(ExceptionUtil.GetInnerException(exception), SynchronizationDirection.TfsToJira);
                    this.InitialSyncLogService.AddGenericErrorForWorkItem(context.SyncProfile, workItemId.ToString(CultureInfo.InvariantCulture));

                    context.SyncProfile.InitialSyncWorkItemsErrors++;
                    Log.Error(exception);
                }

                // Counted after success and after a caught exception, so each handled work item
                // moves the window forward once.
                context.SyncProfile.InitialSyncWorkItemsProcessed++;
            }
        }

        /// <summary>
        /// Loads all work item ids when the total is 0 or no list is cached for this Guid, then
        /// slices the next window of up to ten ids. For example, total 25 with 20 processed gives
        /// count 5, from 20 and 5 ids. With 27 processed, count is -2, GetRange throws an
        /// ArgumentException, the ids stay empty, and the source is asked for no work items.
        /// </summary>
        private IEnumerable<IItem> GetWorkItemsSubsetToSynchronize(SynchronizationContext context, CancellationToken cancellationToken)
        {
            var syncProfile = context.SyncProfile;
            if (syncProfile.InitialSyncWorkItemsTotal == 0 || !_initialSyncWorkItemsIds.ContainsKey(syncProfile.Guid))
            {
                // Get all work item ids to sync and save to profile
                var workItemIds = context.TfsConnector.GetItemsSource()
                                                        .GetAllWorkItemIds(cancellationToken)
                                                        .Cast<IItem>()
                                                        .Select(item => item.Id)
                                                        .ToList();

                // The list lives only in memory, so losing it, for example with a new service
                // instance, forces a fresh fetch that also replaces the persisted total.
                _initialSyncWorkItemsIds[syncProfile.Guid] = workItemIds;
                syncProfile.InitialSyncWorkItemsTotal = _initialSyncWorkItemsIds[syncProfile.Guid].Count;
            }

            // Based on the persisted total, not the list length, so processed values past the
            // total give a negative count that the catch below absorbs.
            var count = Math.Min(syncProfile.InitialSyncWorkItemsTotal - syncProfile.InitialSyncWorkItemsProcessed,
                                 10);

            var workitemIdsSubset = new int[0];

            try
            {
                // Clamping from to the list length keeps GetRange from failing on start positions
                // past the end; a negative length can still fail.
                var from = Math.Min(syncProfile.InitialSyncWorkItemsProcessed, _initialSyncWorkItemsIds[syncProfile.Guid].Count);
                var nrOfItemsToGet = Math.Min(count, _initialSyncWorkItemsIds[syncProfile.Guid].Count - from);

                workitemIdsSubset = _initialSyncWorkItemsIds[syncProfile.Guid].GetRange(from, nrOfItemsToGet).ToArray();
            }
            catch (ArgumentException error)
            {
                Log.Debug($"Problem determining the workitems to sync ({syncProfile.InitialSyncWorkItemsProcessed}, {count}, {_initialSyncWorkItemsIds[syncProfile.Guid].Count}): {error.Message}");
            }

            return context.TfsConnector.GetItemsSource()
                                        .GetWorkItemsForIds(workitemIdsSubset, cancellationToken);
        }

        private ISet<int> ProcessUnlinkedWorkItem(SynchronizationContext context, int workItemId, CancellationToken cancellationToken)
        {
            Log.DebugFormat("Initial synchronization: TFS work item {0} is unpaired -- trying to create a new JIRA issue", workItemId);

            // The result of SynchronizeWorkItem is discarded, so, unlike the issue side, the
            // synchronized counter rises whenever no exception is thrown.
            SynchronizationService.SynchronizeWorkItem(workItemId.ToString(CultureInfo.InvariantCulture), context, out var synchronizedIssuesAndWorkItemsPairList, cancellationToken);

            context.SyncProfile.InitialSyncWorkItemsSynchronized++;
            // Item2 of each pair is a work item id; those items were synchronized together with
            // this one and are skipped later in the batch.
            return new HashSet<int>(synchronizedIssuesAndWorkItemsPairList.Select(pair => pair.Item2));
        }

        private ISet<int> ProcessLinkedWorkItem(SynchronizationContext context, int workItemId, string linkedIssueKey, CancellationToken cancellationToken)
        {
            // Only ResyncUpdate updates an existing pair; every other mode logs the work item as
            // skipped and returns an empty set.
            if (context.SyncProfile.InitialSyncMode == InitialSynchronizationMode.ResyncUpdate)
            {
                return ProcessLinkedWorkItemInResyncUpdateMode(context, workItemId, linkedIssueKey, cancellationToken);
            }
            else
            {
                var message = $"Work item #{workItemId} was skipped because it's already linked with JIRA issue {linkedIssueKey}.";

                Log.Info(message);

                this.InitialSyncLogService.AddLog(context.SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, message);

                return new HashSet<int>();
            }
        }

        private ISet<int> ProcessLinkedWorkItemInResyncUpdateMode(SynchronizationContext context, int workItemId, string linkedIssueKey, CancellationToken cancellationToken)
        {
            Log.DebugFormat("Initial synchronization: TFS work item #{0} is already paired with JIRA issue {1} and synchronization mode is ResyncUpdate -- trying to update the issue", workItemId, linkedIssueKey);

            // Arguments follow the same order as the JIRA side, issue key first and work item id
            // second, with the direction set to TfsToJira.
            var synchronizedIssuesAndWorkItemsPairList = InitialSynchronizationPairSync.SynchronizePair(linkedIssueKey, workItemId.ToString(CultureInfo.InvariantCulture), true, context, cancellationToken, SynchronizationDirection.TfsToJira);

            context.SyncProfile.InitialSyncWorkItemsSynchronized++;

            var alreadyProcessedWorkItemIds = new HashSet<int>(synchronizedIssuesAndWorkItemsPairList.Select(pair => pair.Item2));
            // The work item itself is added so it is not handled again in this batch.
            alreadyProcessedWorkItemIds.Add(workItemId);
            return alreadyProcessedWorkItemIds;
        }
    }
}
