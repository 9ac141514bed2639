/*
 * Links JIRA issues to TFS work items for the synchronizer. It creates a work item from an issue,
 * applies issue changes to an existing linked item, unlinks items and keeps subtask and parent
 * links matching on both sides. Creation runs CreateWorkItem, writes the new item's id into the
 * issue, re-reads the issue and then runs UpdateWorkItem on it. Updates go through
 * GetWorkItemUpdateData, ValidateAndSaveWorkItem, the transitioner service and
 * ProcessSubtaskLinking in that order. The issue key is stored on the work item either in a custom
 * field or as history text, as the profile chooses. The remaining methods read version control,
 * build server and tree path data through a project collection connection.
 */
using log4net;
using Microsoft.TeamFoundation.Build.Client;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Connectors.Tfs;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Soap.Sources;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Exceptions;
using synchronizer.Extensions;
using synchronizer.Mapping;
using synchronizer.Services.Analytics;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using static LanguageExt.Prelude;

namespace synchronizer.Services
{
    /// <summary>
    /// Collaborating services are injected through settable properties, and every sync path below
    /// dereferences them without null checks, so they must be assigned before any call.
    /// </summary>
    public class TfsService : ITfsService, IConfigured
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One caster instance is shared by all calls; it both builds the history text that carries
        /// an issue key and reads the key back from a work item.
        /// </summary>
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster = new TfsSynchronizedIssueCaster();

        public ITfsWorkItemTransitionerService TfsWorkItemTransitionerService { get; set; }

        public IJiraService JiraService { get; set; }

        public ISynchronizationService SynchronizationService { get; set; }

        public ISubtaskSynchronizationService SubtasksSynchronizer { get; set; }

        public IInitialSyncLogService InitialSyncLogService { get; set; }

        [global::Unity.Dependency]
        public IRealtimeSynchronizationAnalyticsService RealtimeSynchronizationAnalyticsService { get; set; }

        /// <summary>
        /// Puts the work item tracking client cache under App_Data/TFSClientCache of the web
        /// application by writing the application setting at runtime, which affects the whole
        /// process.
        /// </summary>
        public void configured()
        {
            WebConfigurationManager.AppSettings["WorkItemTrackingCacheRoot"] = Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "TFSClientCache");
        }

        /// <summary>
        /// Returns null when the field source returns null or when no custom field key equals the
        /// name; otherwise it returns the first match.
        /// </summary>
        public KeyValuePair<string, string>? GetCustomField(SynchronizationProfile synchronizationProfile, string tfsJiraCustomFieldName, System.Threading.CancellationToken cancellationToken)
        {
            // In history mode a pair of two empty strings is returned instead of null, so callers
            // get a non-null result even though no field lookup happens.
            if (synchronizationProfile.TfsUseHistoryToStoreIssueKey)
            {
                // There's no custom fied, we are using work item's history instead
                return new KeyValuePair<string, string>(string.Empty, string.Empty);
            }

            var tfsFieldsSource = TfsFieldsSourceFactory.CreateFieldsSource(synchronizationProfile.TfsCredentials);
            var tfsCustomFields = tfsFieldsSource.GetCustomFields(synchronizationProfile.TfsProject, cancellationToken);

            // The nullable cast is what lets FirstOrDefault return null on no match, rather than a
            // default pair holding null key and value.
            return tfsCustomFields?
                .Where(customField => (customField.Key == tfsJiraCustomFieldName))
                .Select(customField => (KeyValuePair<string, string>?)customField)
                .FirstOrDefault();
        }

        private void SetJiraIssueKeyInWorkItem(string issueKey, IItem workItem, SyncProfile syncProfile)
        {
            // The profile flag decides where the key lives: in history mode the caster builds the
            // text assigned to History, otherwise the key goes into the field named by
            // TfsJiraCustomFieldName.
            if (syncProfile.UseTfsHistory)
            {
                workItem.History = tfsSynchronizedIssueCaster.CreateCommentTextContainingIssueKey(issueKey, syncProfile);
            }
            else
            {
                workItem.Fields[syncProfile.TfsJiraCustomFieldName] = issueKey;
            }
        }

        /// <summary>
        /// Update issue key in work item, if the work item already contains a different issue key.
        /// </summary>
        private void UpdataJiraIssueKeyInWorkItemIfNeeded(string issueKey, IItem workItem, SyncProfile syncProfile)
        {
            // A missing key (None) or a different key both count as a mismatch and lead to a
            // write; only an identical stored key skips it, so an unchanged key is not written
            // again.
            if (tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, syncProfile).Equals(
                Some(issueKey)))
            {
                // nothing to change
                return;
            }

            SetJiraIssueKeyInWorkItem(issueKey, workItem, syncProfile);
        }

        /// <summary>
        /// Pairs produced while synchronizing parent issues during subtask linking are appended to
        /// createdSubPairs, which is passed by reference through to CreateWorkItem.
        /// </summary>
        public IItem CreateTfsWorkItemFromIssue(JToken issue, SynchronizationContext context, ref List<Tuple<string, int>> createdSubPairs, System.Threading.CancellationToken cancellationToken)
        {
            // A null result means the profile's project was not found or the issue type maps to
            // -skip-; both end in the exception below.
            var workItem = CreateWorkItem(issue, ref createdSubPairs, context, cancellationToken);

            var workItemKey = issue["key"].ToString();

            if (workItem != null)
            {
                try
                {
                    // The new work item id is written into the issue's custom field here;
                    // UpdateWorkItem later reads the id from that field, so this must succeed
                    // before the update step runs.
                    var tfsIdValueCaster = new TfsIdValueCaster();
                    var tfsIdValue = tfsIdValueCaster.FromTFS(workItem);

                    JiraService.UpdateIssueCustomField(workItemKey, tfsIdValue, context.SyncProfile);
                }
                catch (Exception e)
                {
                    // If we are unable link the work item with the issue, we
                    // have to delete the work item again.
                    try
                    {
                        // Undoes the creation so no unlinked work item remains; a failed delete is
                        // only logged, and the original linking error is still thrown, wrapped.
                        context.TfsConnector.GetItemsSink()
                            .Delete(workItem.Id, cancellationToken)
                            .SynchronouslyGetResult();
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Failed to delete work item #{workItem.Id} - ", ex);
                    }

                    throw new Exception($"Error linking JIRA issue {workItemKey} with work TFS work item #{workItem.Id} (error setting custom field value)", e);
                }

                // We need to fetch the issue again because of a reporting plugin, which modifies the issue adding attachments after it has been created.
                // We need get the issue again to get the most recent change ID so next time we pull all the documents the system doesn't try to rediscover the
                // same issues every time.
                issue = JiraService.GetIssue(workItemKey, context.SyncProfile);
                // Runs the async update synchronously on the re-fetched issue, which must now
                // carry the work item id set above for UpdateWorkItem to find the item.
                UpdateWorkItem(issue, context, createdSubPairs, cancellationToken)
                    .SynchronouslyGetResult();
            }
            else
            {
                // The -skip- mapping also reaches this branch, so a skipped type surfaces to the
                // caller as a failed synchronization.
                Log.Warn($"Not updated JIRA issue {workItemKey} - TFS work item not created. Failed to synchronize new issue {workItemKey} - TFS work item not created");
                throw new Exception($"Failed to synchronize new issue {workItemKey} - TFS work item not created");
            }

            return workItem;
        }

        /// <summary>
        /// Creates the item with the mapped type, fills its fields through the casters, stores the
        /// issue key, saves, then reloads it from the server before subtask linking.
        /// </summary>
        private IItem CreateWorkItem(JToken issue, ref List<Tuple<string, int>> createdSubPairs, SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
        {
            var itemsSource = context.TfsConnector.GetItemsSource();
            var project = context.TfsConnector.GetProjectsSource().GetProjectById(context.SyncProfile.TfsProject);

            if (project == null)
            {
                return null;
            }

            var jiraFieldsMeta = JiraService.GetCachedFieldsMetadata(context.SyncProfile);
            string issueKey = issue["key"].ToString();
            JiraIssueTypeValueCaster jiraIssueTypeValueCaster = new JiraIssueTypeValueCaster(jiraFieldsMeta, this);
            // The type caster returns either a TFS work item type name or the sentinel "-skip-",
            // which stops creation here.
            string workItemType = jiraIssueTypeValueCaster.FromJira(issue, context, cancellationToken);
            if (workItemType.Equals("-skip-"))
            {
                Log.Debug($"Cannot create TFS work item from Jira issue {issueKey} because this issue is mapped as -skip-");
                return null;
            }
            var item = itemsSource.CreateItem(workItemType, project, cancellationToken).SynchronouslyGetResult();
            AllInOneValueCaster workItemFromIssueCaster = new AllInOneValueCaster(GetFieldMappingWithMeta(context.SyncProfile), jiraFieldsMeta, this);
            // The all-in-one caster fills the mapped fields of the new item from the issue and may
            // return a different item object, so its result replaces item.
            item = workItemFromIssueCaster.FromJira(issue, item, context, cancellationToken);

            // The type check and the issue key write happen after field casting, so values the
            // caster wrote cannot overwrite them.
            jiraIssueTypeValueCaster.EnsureWorkitemTypeIsSetProperly(item, workItemType, context.SyncProfile);
            this.SetJiraIssueKeyInWorkItem(issueKey, item, context.SyncProfile);
            
            ReporterValueCaster reporterCaster = new ReporterValueCaster(context.SyncProfile);
            item = reporterCaster.FromJira(issue, item);

            // Saved with null flags, unlike ValidateAndSaveWorkItem, which passes MergeAll.
            context.TfsConnector.GetItemsSink()
                .Save(item, cancellationToken, null)
                .SyncResult();

            Log.Info($"Created TFS work item #{item.Id} from JIRA issue {issueKey}");

            // Reloaded by the id assigned during save; subtask linking and the caller work on this
            // fetched copy, not on the unsaved object.
            var workItem = context.TfsConnector.GetItemsSource()
                .GetItem(item.Id, cancellationToken)
                .SynchronouslyGetResult();

            // Subtask linking may synchronize a parent issue through SynchronizationService, which
            // can create further work items and add their pairs.
            this.ProccesSubTasks(issue, createdSubPairs, workItem, context, cancellationToken);

            RealtimeSynchronizationAnalyticsService.WorkItemCreatedEvent();

            return workItem;
        }

        private FieldMappingWithMeta GetFieldMappingWithMeta(SyncProfile syncProfile)
        {
            // Each call builds the mapping from the profile and metadata read through a newly
            // constructed JiraService, not through the injected JiraService property.
            return new FieldMappingWithMeta(syncProfile, new JiraMetaData(new JiraService()));
        }

        private void ProccesSubTasks(JToken issue, List<Tuple<string, int>> createdSubPairs, IItem workItem, SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
        {
            // A null result means no parent was synchronized, so nothing is appended.
            var newSubPairs = ProcessSubtaskLinking(workItem, issue,context, cancellationToken);
            if (newSubPairs != null)
            {
                createdSubPairs.AddRange(newSubPairs);
            }
        }

        public string GetIssueMappedType(SynchronizationContext context, JToken issue, System.Threading.CancellationToken cancellationToken)
        {
            var jiraFieldsMeta = JiraService.GetCachedFieldsMetadata(context.SyncProfile);
            return FieldMapper.GetTfsIssueType(this, context, jiraFieldsMeta, issue, cancellationToken);
        }

        public async Task UpdateWorkItem(JToken issue, SynchronizationContext context, List<Tuple<string, int>> createdSubPairs, System.Threading.CancellationToken cancellationToken)
        {
            string issueKey = issue["key"].ToString();
            JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster = new JiraSynchronizedWorkItemCaster(context.SyncProfile);
            // The work item id comes from the issue's TFS custom field, read through the caster;
            // the issue must already be linked.
            int workItemId = jiraSynchronizedWorkItemCaster.GetWorkItemIdFromJiraIssue(issue).ValueUnsafe();
            var itemsSource = context.TfsConnector.GetItemsSource();

            IItem workItem = await itemsSource.GetItem(workItemId, cancellationToken)
                .ConfigureAwait(false);

            if (workItem == null)
            {
                throw new Exception($"Unable to retrieve TFS work item #{workItemId} to update from JIRA issue {issueKey}");
            }

            var jiraFieldsMeta = JiraService.GetCachedFieldsMetadata(context.SyncProfile);
            var _fieldMappingWithMeta = GetFieldMappingWithMeta(context.SyncProfile);

            // Applies the mapped issue fields to the loaded item; IsDirty then tells whether
            // anything changed.
            workItem = GetWorkItemUpdateData(_fieldMappingWithMeta, jiraFieldsMeta, workItem, issue, context, cancellationToken);

            // With no field change the save is skipped, but transition, subtask linking, the sync
            // log and the analytics event still run.
            if (workItem.IsDirty)
            {
                try
                {
                    var savedSuccessfuly = this.ValidateAndSaveWorkItem(workItem, context, cancellationToken);
                    if (!savedSuccessfuly)
                    {
                        // False means the server already had a newer version; the method returns
                        // before transition, subtask linking, logging and the analytics event.
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Other save errors are wrapped with the work item id and issue key; the
                    // concurrency case has already been handled inside ValidateAndSaveWorkItem.
                    throw new Exception($"Could not update TFS work {workItem.Id} with data from JIRA issue {issue["key"]}", ex);
                }

                Log.Info($"Updated TFS work item #{workItem.Id} with data from JIRA issue {issueKey}");
            }

            // The same mapping instance used for field updates is passed to the transitioner, so
            // both steps see one mapping.
            this.TfsWorkItemTransitionerService.TransitionWorkItemIfNeeded(_fieldMappingWithMeta, context, jiraFieldsMeta, workItem, issue, cancellationToken);

            var newSubPairs = ProcessSubtaskLinking(workItem, issue, context, cancellationToken);
            if (newSubPairs != null)
            {
                createdSubPairs.AddRange(newSubPairs);
            }

            InitialSyncLogService.AddLog(context.SyncProfile, synchronizer.Services.InitialSyncLogService.InitialSyncLogType.Synchronized, $"Issue {issueKey} was synchronized with work item #{workItem.Id}.");

            RealtimeSynchronizationAnalyticsService.WorkItemUpdatedEvent();
        }

        public void UnlinkWorkItem(int workItemId, SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
        {
            IItem workItem;

            try
            {
                // Access denied or missing items from the source are rethrown as
                // ItemNotFoundException carrying the id.
                workItem = context.TfsConnector.GetItemsSource()
                    .GetItem(workItemId, cancellationToken)
                    .SynchronouslyGetResult();
            }
            catch (DeniedOrNotExistException)
            {
                throw new ItemNotFoundException(workItemId);
            }

            // The key is read before clearing so the log line can report which issue was unlinked.
            Option<string> issueKey = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, context.SyncProfile);

            // Clearing writes an empty key by the same route as linking, so in history mode
            // history text built from an empty key is assigned.
            this.ClearJiraIssueNumberInWorkItem(workItem, context.SyncProfile);
            // When the server reports a newer version, the save returns false and marks the item
            // as changed, and the unlink log line below still runs.
            this.ValidateAndSaveWorkItem(workItem, context, cancellationToken);

            Log.Info($"Unlinked TFS work item #{workItemId} that was previously linked with JIRA issue {issueKey.ValueUnsafe()}");
        }

        private void ClearJiraIssueNumberInWorkItem(IItem workItem, SyncProfile syncProfile)
        {
            this.SetJiraIssueKeyInWorkItem("", workItem, syncProfile);
        }

        /// <summary>
        /// Works through three cases: a subtask without a TFS parent gets linked to a found or
        /// newly synchronized parent; a non-subtask with a TFS parent is unlinked; a subtask with
        /// both parents has its TFS parent checked against the issue's parent. Any exception is
        /// logged as a warning and null is returned, so linking problems never fail the sync.
        /// </summary>
        private IEnumerable<Tuple<string, int>> ProcessSubtaskLinking(IItem workItem, JToken issue, SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                Log.Debug("-- ProcessSubtaskLinking: direction = " + context.SyncProfile.SubtaskSyncDirection);
                // Bitwise flag test: when the profile's direction does not include the JiraToTFS
                // flag, no linking is done in this direction.
                if ((context.SyncProfile.SubtaskSyncDirection & SubtaskSyncDirection.JiraToTFS) == 0)
                {
                    return null;
                }

                var subtask = issue["fields"]["issuetype"]["subtask"].Value<bool>();
                // The TFS parent comes from the work item's links, the JIRA parent from the issue;
                // both may be null and drive the case choice below.
                IItem parentWorkItem = SubtasksSynchronizer.GetParentIfMappedAsSubtask(workItem, context, cancellationToken).SynchronouslyGetResult();
                var parentIssue = SubtasksSynchronizer.GetParentIfMappedAsSubtask(issue, context.SyncProfile);

                Log.Debug($"-- subtask = {subtask}");

                var itemsSource = context.TfsConnector.GetItemsSource();

                if (subtask && parentWorkItem == null)
                {
                    if (parentIssue == null)
                    {
                        Log.Debug("-- parentIsue == null");
                        return null;
                    }
                    var parentKey = parentIssue["key"].Value<string>();
                    var parentIssueTfsField = parentIssue["fields"][context.SyncProfile.JiraTfsCustomFieldId];
                    var parentWorkItemId = parentIssueTfsField?.Value<string>();

                    Log.Debug($"-- parentKey={parentKey}, parentIssueTfsField={parentIssueTfsField}, parentWorkItemId={parentWorkItemId}");

                    // A blank or whitespace id is treated like no id, so the parent issue is
                    // synchronized instead of looked up.
                    if (string.IsNullOrWhiteSpace(parentWorkItemId))
                    {
                        parentWorkItemId = null;
                    }

                    List<Tuple<string, int>> newSubPairs = null;
                    if (parentWorkItemId == null)
                    {
                        // The parent issue has no work item yet, so it is synchronized first; this
                        // may create its work item and fills newSubPairs.
                        parentWorkItem = this.SynchronizationService.SynchronizeIssue(parentKey, context, out newSubPairs, cancellationToken);
                    }
                    else
                    {
                        // int.Parse throws on a non-numeric field value; the outer catch then logs
                        // it and null is returned.
                        parentWorkItem = itemsSource
                            .GetItem(int.Parse(parentWorkItemId), cancellationToken)
                            .SynchronouslyGetResult();
                    }

                    if (parentWorkItem == null)
                    {
                        Log.Debug("-- parentWorkItem == null");
                        return null;
                    }

                    Log.Debug($"Linking workItem #{workItem.Id} to parent work item #{parentWorkItem.Id}");
                    SubtasksSynchronizer.LinkToParent(workItem, parentWorkItem, context, cancellationToken);

                    // Pairs are only returned from this branch, and are null unless the parent had
                    // to be synchronized.
                    return newSubPairs;
                }
                else if (!subtask && parentWorkItem != null)
                {
                    Log.Debug($"Unlinking workItem #{workItem.Id} from parent work item #{parentWorkItem.Id}");
                    SubtasksSynchronizer.UnlinkFromParent(workItem, context, cancellationToken);
                }

                // Reached only when the first branch did not return, so this applies to a subtask
                // whose TFS parent already exists.
                if (subtask && parentIssue != null && parentWorkItem != null)
                {
                    this.ChangeWorkItemParentIfNeeded(context, parentWorkItem, workItem, parentIssue, SubtasksSynchronizer, itemsSource, cancellationToken);
                }
            }
            catch (Exception e)
            {
                Log.Warn("Failed to process subtask linking", e);
            }

            return null;
        }

        /// <summary>
        /// Moves the work item under the parent issue's linked work item when that differs from its
        /// current TFS parent; a parent issue without a work item id leaves things as they are.
        /// </summary>
        private void ChangeWorkItemParentIfNeeded(SynchronizationContext context, IItem parentWorkItem, IItem workItem, JToken parentIssue, ISubtaskSynchronizationService subtasksSynchronizer, IItemsSource itemsSource, System.Threading.CancellationToken cancellationToken)
        {
            JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster = new JiraSynchronizedWorkItemCaster(context.SyncProfile);
            jiraSynchronizedWorkItemCaster.GetWorkItemIdFromJiraIssue(parentIssue)
                .IfSome(workItemIdFromParentIssue =>
                {
                    if (workItemIdFromParentIssue == parentWorkItem.Id)
                    {
                        // Parent WI is already matching; nothing to do.
                        return;
                    }

                    var workItemFromIssue = itemsSource.GetItem(workItemIdFromParentIssue, cancellationToken).SynchronouslyGetResult();
                    // A null fetch result leaves the current parent link in place.
                    if (workItemFromIssue != null)
                    {
                        subtasksSynchronizer.LinkToParent(workItem, workItemFromIssue, context, cancellationToken);
                    }
                });
        }

        public IItem GetWorkItemUpdateData(FieldMappingWithMeta fieldMappingWithMeta, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
        {
            Log.Debug($"Getting work item update data for JIRA issue / TFS work item pair: {issue["key"]} / #{workItem.Id}.");
            AllInOneValueCaster allInOneValueCaster = new AllInOneValueCaster(fieldMappingWithMeta, jiraFieldsMeta, this);
            // The update variant of the caster marks the item dirty only when a mapped value
            // differs.
            workItem = allInOneValueCaster.FromJiraForUpdate(issue, workItem, context, cancellationToken);

            // Returning early also skips the reporter and issue key steps, so a wrong stored key
            // is repaired only when some mapped field changed.
            if (!workItem.IsDirty)
            {
                return workItem;
            }

            ReporterValueCaster reporterValueCaster = new ReporterValueCaster(context.SyncProfile);
            workItem = reporterValueCaster.FromJiraForUpdate(issue, workItem);

            string issueKey = issue["key"].ToString();

            UpdataJiraIssueKeyInWorkItemIfNeeded(issueKey, workItem, context.SyncProfile);

            return workItem;
        }

        /// <summary>
        /// Returns true after a save, false when the server holds a newer version; every other save
        /// error propagates to the caller.
        /// </summary>
        public bool ValidateAndSaveWorkItem(IItem workItem, SynchronizationContext context, System.Threading.CancellationToken cancellationToken)
        {
            // State and reason are read before the fields are reassigned, so the values written
            // back are the current ones.
            var state = workItem.Fields["System.State"];
            var reason = workItem.Fields["System.Reason"];

            // This is cheating, but whatever, it SEEMS like it works, but the
            // API doesn't really support this sort of thing natively. I don't have
            // any better ideas.
            workItem.Fields["System.State"] = null;
            workItem.Fields["System.State"] = state;
            // Reason is written after state, so any reason change caused by assigning the state is
            // replaced by the value read before.
            workItem.Fields["System.Reason"] = reason;
            try
            {
                // The merge flag is passed to the sink as its enum name string.
                context.TfsConnector.GetItemsSink()
                    .Save(workItem, cancellationToken, SaveFlags.MergeAll.ToString())
                    .SyncResult();
            }
            catch (ItemAlreadyUpdatedOnServerException e)
            {
                Log.Debug($"Work Item #{workItem.Id} is already modified on TFS server: {e.Message}");
                // Records the conflict under the profile guid and the work item id as a string, so
                // the synchronization service knows this item was changed on the server.
                this.SynchronizationService.MarkWorkItemAsAlreadyChanged(context.SyncProfile.Guid, workItem.Id.ToString());
                return false;
            }

            return true;
        }

        public string GetInstanceId(SyncProfile profile)
        {
            // The SyncProfile is wrapped in a SynchronizationProfile to get its TFS credentials
            // for the connection.
            var syncProfile = new SynchronizationProfile(profile);
            var tfsConnector = new TfsProjectCollectionSourceFactory();

            var projectCollectionSource = tfsConnector.CreateProjectCollectionSource(syncProfile.TfsCredentials);

            return projectCollectionSource.GetProjectCollectionInstanceId();
        }

        /// <summary>
        /// Virtual, so a subclass can supply the changeset id without a server call.
        /// </summary>
        public virtual int GetLatestChangesetId(TfsRepository repo, string collectionKey)
        {
            return (GetVersionControlServer(repo, collectionKey)).GetLatestChangesetId();
        }

        public string GetTfsBuildServerVersion(TfsRepository repo, string collectionKey)
        {
            var buildServer = (IBuildServer)GetProjectCollectionObject(repo.TfsCredentials, collectionKey).GetService(typeof(IBuildServer));
            // The build server's version value is converted by TfsRepository into the string form
            // returned to callers.
            return TfsRepository.FromTfsBuildServerVersion(buildServer.BuildServerVersion);
        }

        public IEnumerable<ChangesetWrapper> GetChangesetsWithinVersionsRange(TfsRepository repo, string collectionKey, int versionFrom, int versionTo)
        {
            var versionControlServer = GetVersionControlServer(repo, collectionKey);
            // Queries the repository folder with full recursion between the two changesets,
            // includes changes and returns at most ScanSize results.
            var parameter = new QueryHistoryParameters(repo.Folder, RecursionType.Full)
            {
                VersionStart = new ChangesetVersionSpec(versionFrom),
                VersionEnd = new ChangesetVersionSpec(versionTo),
                MaxResults = repo.ScanSize,
                IncludeChanges = true,
                SlotMode = false
            };

            // Each changeset is wrapped lazily, so wrapping happens only as the caller enumerates.
            return versionControlServer
                .QueryHistory(parameter)
                .Select(changeset => new ChangesetWrapper(changeset));
        }

        /// <summary>
        /// The area or iteration paths of the profile's project for a TreePath mapping, read with
        /// the REST client of the given collection.
        /// </summary>
        public static List<ValueWithLabel> GetTreePathFieldAllowedValues(SyncProfile syncProfile, TfsTeamProjectCollection projectCollection, FieldMapping mapping)
        {
            // Uses the REST work item tracking client of the given collection rather than the SOAP
            // connection used by the other collection methods.
            var witClient = projectCollection.GetClient<Microsoft.TeamFoundation.WorkItemTracking.WebApi.WorkItemTrackingHttpClient>();
            return new Connectors.Tfs.Rest.Sources.IterationPathSource.TfsRestIterationPathViewSource(witClient)
                .GetTreePathFieldAllowedValues(syncProfile.TfsProject, mapping.TfsField, System.Threading.CancellationToken.None)
                .ToList();
        }

        private VersionControlServer GetVersionControlServer(TfsRepository repo, string collectionKey)
        {
            return (VersionControlServer)GetProjectCollectionObject(repo.TfsCredentials, collectionKey).GetService(typeof(VersionControlServer));
        }

        /// <summary>
        /// Each call builds a new SOAP source and collection object from the credentials; nothing
        /// is cached between calls here.
        /// </summary>
        private TfsTeamProjectCollection GetProjectCollectionObject(TfsCredentials tfsCredentials, string collectionKey)
        {
            var tfsConnector = new TfsSoapProjectCollectionSource(tfsCredentials);
            return tfsConnector.GetProjectCollectionObject(collectionKey);
        }
    }
}
