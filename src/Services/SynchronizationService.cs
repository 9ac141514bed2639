using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Db;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Extensions;
using synchronizer.Mapping;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Tfs4jira2.Synchronization.Initial;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    /// <summary>
    /// Creates the missing counterpart of a single issue or work item and keeps the in-memory
    /// forced-sync and already-changed marks per profile guid. Dependencies are set as properties
    /// by the Unity configurator.
    /// </summary>
    public class SynchronizationService : ISynchronizationService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(SynchronizationService));

        private readonly object marksLock = new object();
        private readonly Dictionary<Guid, HashSet<string>> issuesMarkedForForcedSynchronization = new Dictionary<Guid, HashSet<string>>();
        private readonly Dictionary<Guid, HashSet<string>> workItemsMarkedForForcedSynchronization = new Dictionary<Guid, HashSet<string>>();
        private readonly Dictionary<Guid, HashSet<string>> workItemsAlreadyChanged = new Dictionary<Guid, HashSet<string>>();

        /// <summary>
        /// Marks of a profile as they were when a pass first read them; ClearForcedSync removes
        /// only these, so marks added during a pass, or for other profiles, are kept.
        /// </summary>
        private readonly Dictionary<Guid, HashSet<string>> issueMarksRead = new Dictionary<Guid, HashSet<string>>();
        private readonly Dictionary<Guid, HashSet<string>> workItemMarksRead = new Dictionary<Guid, HashSet<string>>();

        public IJiraService JiraService { get; set; }

        public ITfsService TfsService { get; set; }

        public IFilterService FilterService { get; set; }

        public ISyncProfileService ProfileService { get; set; }

        public ICommentSynchronizationService CommentsSynchronizer { get; set; }

        public ISubtaskSynchronizationService SubtasksSynchronizer { get; set; }

        public IInitialSyncLogService InitialSyncLogService { get; set; }

        /// <summary>
        /// Creates a work item for an unlinked issue, then runs links, remote links, hierarchy,
        /// attachments and comments on the new pair and records it. The pair itself and any
        /// pairs made on the way (parents of subtasks) come back in createdPairs. A failure is
        /// recorded as a synchronization error and rethrown as SynchronizationException.
        /// </summary>
        public IItem SynchronizeIssue(string issueKey, SynchronizationContext context, out List<Tuple<string, int>> createdPairs, CancellationToken cancellationToken)
        {
            Log.Debug("Processing not linked JIRA issue: " + issueKey);

            createdPairs = new List<Tuple<string, int>>();
            int? workItemId = null;
            try
            {
                JToken issue = JiraService.GetIssue(issueKey, context.SyncProfile);
                if (issue == null)
                {
                    throw new Exception("JIRA issue " + issueKey + " linked with no TFS work item not found");
                }

                // Creation also runs the update pass: field mapping, state transition and subtask
                // linking, which may create the parent first.
                var workItem = TfsService.CreateTfsWorkItemFromIssue(issue, context, ref createdPairs, cancellationToken);
                workItemId = workItem.Id;

                workItem = context.TfsConnector.GetItemsSource().GetItem(workItem.Id, cancellationToken).SynchronouslyGetResult();
                PerformPairSynchronization(workItem, issueKey, SynchronizationDirection.JiraToTfs, context, cancellationToken);

                createdPairs.Add(Tuple.Create(issueKey, workItem.Id));
                SaveSynchronizationOrError(context, issueKey, workItem.Id, null, SaveSynchronizationFlags.SaveSynchronization, cancellationToken);

                return context.TfsConnector.GetItemsSource().GetItem(workItem.Id, cancellationToken).SynchronouslyGetResult();
            }
            catch (Exception e)
            {
                var exception = new SynchronizationException(SynchronizationDirection.JiraToTfs, e);
                SaveSynchronizationOrError(context, issueKey, workItemId, exception, SaveSynchronizationFlags.SaveError, cancellationToken);
                throw exception;
            }
        }

        /// <summary>
        /// Creates a JIRA issue for an unlinked work item, then runs links, remote links,
        /// hierarchy, attachments and comments on the new pair and records it. Returns the issue
        /// JSON as it is after all steps.
        /// </summary>
        public JToken SynchronizeWorkItem(string workItemId, SynchronizationContext context, out List<Tuple<string, int>> createdPairs, CancellationToken cancellationToken)
        {
            Log.Debug($"Processing not linked TFS work item: {workItemId}");

            createdPairs = new List<Tuple<string, int>>();
            string issueKey = null;
            int? savedWorkItemId = null;
            try
            {
                var id = int.Parse(workItemId, CultureInfo.InvariantCulture);
                savedWorkItemId = id;
                var itemsSource = context.TfsConnector.GetItemsSource();
                var workItem = itemsSource.GetItem(id, cancellationToken).SynchronouslyGetResult();
                if (workItem == null)
                {
                    throw new Exception($"TFS work item #{workItemId} not found");
                }

                // The second argument is true only when the lowest bit of SubtaskSyncDirection is
                // clear, as in SimplePairSynchronizer.
                issueKey = JiraService.CreateJiraIssueFromTfs(workItem, (context.SyncProfile.SubtaskSyncDirection & 1) == 0, out var createdSubPairs, context, cancellationToken);
                if (createdSubPairs != null)
                {
                    createdPairs.AddRange(createdSubPairs);
                }

                workItem = itemsSource.GetItem(id, cancellationToken).SynchronouslyGetResult();
                PerformPairSynchronization(workItem, issueKey, SynchronizationDirection.TfsToJira, context, cancellationToken);

                createdPairs.Add(Tuple.Create(issueKey, id));
                SaveSynchronizationOrError(context, issueKey, id, null, SaveSynchronizationFlags.SaveSynchronization, cancellationToken);

                return JiraService.GetIssue(issueKey, context.SyncProfile);
            }
            catch (Exception e)
            {
                var exception = new SynchronizationException(SynchronizationDirection.TfsToJira, e);
                SaveSynchronizationOrError(context, issueKey, savedWorkItemId, exception, SaveSynchronizationFlags.SaveError, cancellationToken);
                throw exception;
            }
        }

        /// <summary>
        /// Same steps as SimplePairSynchronizer after a pair is written: links for a known
        /// direction, then remote links, hierarchy, attachments and comments.
        /// </summary>
        private void PerformPairSynchronization(IItem workItem, string issueKey, SynchronizationDirection direction, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var jiraSource = new JiraSource(context.SynchronizationProfile);

            if (direction == SynchronizationDirection.JiraToTfs || direction == SynchronizationDirection.TfsToJira)
            {
                var linksSynchronizer = new LinksSynchronizer(context, jiraSource);
                workItem = linksSynchronizer.Synchronize(context, issueKey, workItem, direction, cancellationToken).SynchronouslyGetResult().Item2;
            }

            var issueModel = jiraSource.GetIssueModel(issueKey, context);
            var pairForSynchronization = new PairForSynchronization(context, workItem, issueModel, CommentsSynchronizer);
            pairForSynchronization.Synchronize(direction, context, cancellationToken).SynchronouslyGetResult();
        }

        /// <summary>
        /// Failures while saving are only logged, so bookkeeping never hides the real result.
        /// </summary>
        private void SaveSynchronizationOrError(SynchronizationContext context, string issueKey, int? workItemId,
            SynchronizationException exception, SaveSynchronizationFlags flags, CancellationToken cancellationToken)
        {
            try
            {
                ProfileService.SaveSynchronizationOrError(context, issueKey, workItemId, exception, flags, cancellationToken).SynchronouslyGetResult();
            }
            catch (Exception e)
            {
                Log.Debug("There was some problem during saving synchronization or error", e);
            }
        }

        /// <summary>
        /// The direction rule of the initial synchronization, applied to one pair.
        /// </summary>
        public SynchronizationDirection GetSynchronizationDirection(JToken issue, IItem workItem, SynchronizationContext context, bool force)
        {
            return InitialSynchronizationPairSynchronizer.GetSynchronizationDirection(issue, workItem, context.SyncProfile, force);
        }

        /// <summary>
        /// Removes the work items already changed on the server during this cycle (they are left
        /// for the next one) and those whose type is mapped as -skip-. The whole batch is filtered
        /// at once, so every revision of one item is treated the same.
        /// </summary>
        public IEnumerable<IItem> RemoveWorkitemsToSkip(IEnumerable<IItem> workitems, SynchronizationContext context, CancellationToken cancellationToken)
        {
            HashSet<string> alreadyChanged;
            lock (marksLock)
            {
                alreadyChanged = new HashSet<string>(GetMarks(workItemsAlreadyChanged, context.SyncProfile.Guid));
            }

            var jiraFieldsMeta = JiraService.GetCachedFieldsMetadata(context.SyncProfile);
            var tfsIssueTypeCaster = new TfsIssueTypeCaster(jiraFieldsMeta, TfsService);
            var keep = new List<IItem>();
            foreach (var workItem in workitems)
            {
                if (alreadyChanged.Contains(workItem.Id.ToString(CultureInfo.InvariantCulture)))
                {
                    Log.Debug($"Work item #{workItem.Id} was changed on the server during this synchronization - left for the next one.");
                    continue;
                }

                try
                {
                    // A subtask's type is read from the subtask mapping, as the issue is created from it.
                    var isSubtask = (context.SyncProfile.SubtaskSyncDirection & SubtaskSyncDirection.FromTFSToJIRA) != 0
                        && SubtasksSynchronizer.GetParentIfMappedAsSubtask(workItem, context, cancellationToken).SynchronouslyGetResult() != null;
                    var issueType = tfsIssueTypeCaster.FromTFSWithAllowedSpecialValues(workItem, isSubtask, context);
                    if (issueType != null && issueType.ToString().Contains("-skip-"))
                    {
                        var message = $"Work item #{workItem.Id} was skipped because work item type {workItem.TypeName} is not mapped.";
                        Log.Info(message);
                        InitialSyncLogService.AddLog(context.SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Skipped, message);
                        continue;
                    }
                }
                catch (MappingException)
                {
                    // Kept: a mapping failure is reported when the item itself is synchronized.
                }

                keep.Add(workItem);
            }

            return keep;
        }

        public IEnumerable<JToken> GetIssuesMarkedForForcedSynchronization(SynchronizationContext context)
        {
            var issues = new List<JToken>();
            foreach (var issueKey in ReadMarks(context.SyncProfile.Guid, issuesMarkedForForcedSynchronization))
            {
                try
                {
                    var issue = JiraService.GetIssue(issueKey, context.SyncProfile);
                    if (issue != null)
                    {
                        issues.Add(issue);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn($"JIRA issue {issueKey} marked for forced synchronization cannot be read", e);
                }
            }

            return issues;
        }

        public IEnumerable<IItem> GetWorkItemsMarkedForForcedSynchronization(SynchronizationContext context, CancellationToken cancellationToken)
        {
            var workItems = new List<IItem>();
            var itemsSource = context.TfsConnector.GetItemsSource();
            foreach (var workItemId in ReadMarks(context.SyncProfile.Guid, workItemsMarkedForForcedSynchronization))
            {
                try
                {
                    var workItem = itemsSource.GetItem(int.Parse(workItemId, CultureInfo.InvariantCulture), cancellationToken).SynchronouslyGetResult();
                    if (workItem != null)
                    {
                        workItems.Add(workItem);
                    }
                }
                catch (Exception e)
                {
                    Log.Warn($"TFS work item #{workItemId} marked for forced synchronization cannot be read", e);
                }
            }

            return workItems;
        }

        public bool IsIssueMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey)
        {
            return IsMarked(issuesMarkedForForcedSynchronization, synchronizationProfileGuid, issueKey);
        }

        public bool IsWorkItemMarkedForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId)
        {
            return IsMarked(workItemsMarkedForForcedSynchronization, synchronizationProfileGuid, workItemId);
        }

        public void MarkIssueForForcedSynchronization(Guid synchronizationProfileGuid, string issueKey)
        {
            Mark(issuesMarkedForForcedSynchronization, synchronizationProfileGuid, issueKey);
        }

        public void MarkWorkItemForForcedSynchronization(Guid synchronizationProfileGuid, string workItemId)
        {
            Mark(workItemsMarkedForForcedSynchronization, synchronizationProfileGuid, workItemId);
        }

        public void MarkWorkItemAsAlreadyChanged(Guid synchronizationProfileGuid, string workItemId)
        {
            Mark(workItemsAlreadyChanged, synchronizationProfileGuid, workItemId);
        }

        /// <summary>
        /// Removes the forced marks that a pass has read (both kinds of the profiles read) and all
        /// already-changed marks. Marks of profiles not run since, and marks made during the pass,
        /// stay for the next pass.
        /// </summary>
        public void ClearForcedSync()
        {
            lock (marksLock)
            {
                RemoveReadMarks(issuesMarkedForForcedSynchronization, issueMarksRead);
                RemoveReadMarks(workItemsMarkedForForcedSynchronization, workItemMarksRead);
                issueMarksRead.Clear();
                workItemMarksRead.Clear();
                workItemsAlreadyChanged.Clear();
            }
        }

        /// <summary>
        /// Returns a copy of the profile's marks of one kind and notes both kinds as read, so a
        /// one-way pass also clears the marks of the other side.
        /// </summary>
        private List<string> ReadMarks(Guid profileGuid, Dictionary<Guid, HashSet<string>> marks)
        {
            lock (marksLock)
            {
                NoteRead(issueMarksRead, profileGuid, issuesMarkedForForcedSynchronization);
                NoteRead(workItemMarksRead, profileGuid, workItemsMarkedForForcedSynchronization);
                return GetMarks(marks, profileGuid).ToList();
            }
        }

        private static void NoteRead(Dictionary<Guid, HashSet<string>> read, Guid profileGuid, Dictionary<Guid, HashSet<string>> marks)
        {
            if (!read.TryGetValue(profileGuid, out var readMarks))
            {
                readMarks = new HashSet<string>();
                read[profileGuid] = readMarks;
            }

            readMarks.UnionWith(GetMarks(marks, profileGuid));
        }

        private static void RemoveReadMarks(Dictionary<Guid, HashSet<string>> marks, Dictionary<Guid, HashSet<string>> read)
        {
            foreach (var entry in read)
            {
                if (marks.TryGetValue(entry.Key, out var profileMarks))
                {
                    profileMarks.ExceptWith(entry.Value);
                }
            }
        }

        private static IEnumerable<string> GetMarks(Dictionary<Guid, HashSet<string>> marks, Guid profileGuid)
        {
            return marks.TryGetValue(profileGuid, out var profileMarks) ? profileMarks : Enumerable.Empty<string>();
        }

        private bool IsMarked(Dictionary<Guid, HashSet<string>> marks, Guid profileGuid, string key)
        {
            if (key == null)
            {
                return false;
            }

            lock (marksLock)
            {
                return GetMarks(marks, profileGuid).Contains(key);
            }
        }

        private void Mark(Dictionary<Guid, HashSet<string>> marks, Guid profileGuid, string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }

            lock (marksLock)
            {
                if (!marks.TryGetValue(profileGuid, out var profileMarks))
                {
                    profileMarks = new HashSet<string>();
                    marks[profileGuid] = profileMarks;
                }

                profileMarks.Add(key);
            }
        }
    }
}
