/*
 * Connects a synchronization profile's TFS work items with issues in Jira through the Jira REST
 * API, using the profile's URL and credentials on every request. It finds issues to sync with
 * paged JQL searches whose time cutoffs are converted into the Jira user's time zone. It creates,
 * updates, unlinks and deletes issues, logs worked time and keeps comment id pairs in an issue
 * property. Creating an issue runs in a fixed order: POST the issue, write its key into the work
 * item, save the work item, then run a full update. Field metadata built from create-meta and
 * several lookup endpoints is cached per profile for five minutes and handed out as copies.
 * Collaborating services arrive through settable properties and must be assigned before the
 * methods that use them run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using log4net;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Services.FieldMeta;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using synchronizer.Tfs4jira2.Queries;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Exceptions;
using synchronizer.Extensions;
using synchronizer.Services.Analytics;
using synchronizer.Utils;
using synchronizer.Helpers;
using System.Web;
using Unity;
using NodaTime;
using synchronizer.Tfs4jira2.Synchronization;
using System.Threading;
using LanguageExt.UnsafeValueAccess;
using System.Globalization;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Mapping;
using TfsUser = Microsoft.TeamFoundation.WorkItemTracking.Client.User;
using TfsWorkItem = Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItem;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using static synchronizer.Services.InitialSyncLogService;
namespace synchronizer.Services {
    /// <summary>
    /// Stateful only through the tfsSynchronizedIssueCaster instance and the two per-profile
    /// metadata caches; everything else is read from the SyncProfile passed in on each call.
    /// </summary>
    public class JiraService : IJiraService, IConfigured {

        /// <summary>
        /// Relative REST path appended after a profile's JiraUrl; most requests here add "_=" plus
        /// the current tick count, so each URL differs from the one before.
        /// </summary>
        public const string Api = "/rest/api/latest/";
        /// <summary>
        /// Key of the Jira issue property under which the list of integer comment id pairs is
        /// stored, read and deleted by the comment-mapping methods.
        /// </summary>
        private const string CommentsProperty = "com.evleno.tfs4jira.commentpairs";

        /// <summary>
        /// Reads and writes the Jira issue key kept in a work item, either in its history text or
        /// in a custom field, depending on the profile.
        /// </summary>
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster = new TfsSynchronizedIssueCaster();

        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraService));

        public IJiraIssueTransitionerService JiraIssueTransitionerService { get; set; }
        public ITfsService TfsService { get; set; }
        public ISyncProfileService ProfileService { get; set; }
        public ISynchronizationService SynchronizationService { get; set; }
        public ISubtaskSynchronizationService SubtasksSynchronizer { get; set; }
        public IInitialSyncLogService InitialSyncLogService { get; set; }
        public JiraSprintsService JiraSprintsService { get; set; }

        [Dependency]
        public IRealtimeSynchronizationAnalyticsService RealtimeSynchronizationAnalyticsService { get; set; }

        /// <summary>
        /// Entries older than 300 seconds are fetched again on their next read; both caches below
        /// use this age.
        /// </summary>
        private const int MAX_FIELDSMETADATA_CACHE_AGE_IN_SECONDS = 5 * 60;
        /// <summary>
        /// Field metadata keyed by profile Guid, so profiles that point at different Jira projects
        /// never share entries.
        /// </summary>
        private readonly Dictionary<Guid, CachedObject<Dictionary<string, JiraFieldMeta>>> _fieldsMetadataCache = new Dictionary<Guid, CachedObject<Dictionary<string, JiraFieldMeta>>>();
        /// <summary>
        /// Separate cache for the single user-field metadata object, which every field of type
        /// "user" reuses.
        /// </summary>
        private readonly Dictionary<Guid, CachedObject<JiraFieldMeta>> _jiraUserFieldMetadataCache = new Dictionary<Guid, CachedObject<JiraFieldMeta>>();


        #region IConfigured implementation

        public void configured() {}

        #endregion

        #region Issue queries

        /// <summary>
        /// Collects only issue keys, in pages of 10. With a reported total of 23 it requests
        /// startAt 0, 10 and 20, holding 10, 20 and then 23 keys, and stops; a total of 0 still
        /// costs one request.
        /// </summary>
        public IEnumerable<string> GetAllIssuesToSyncKeys(DateTime newerThan, DateTime olderThan, SynchronizationContext context) {
            var issueKeys = new List<string>();

            var startAt = 0;
            var totalCountForGivenQuery = 0;
            do {
                // The total is refreshed from each response, so the loop condition always compares
                // against the latest count reported by Jira.
                issueKeys.AddRange(GetIssuesToSync(newerThan, olderThan, startAt, 10, context, out totalCountForGivenQuery).Select(issue => issue["key"].Value<string>()));
                startAt += 10;
            }
            while (totalCountForGivenQuery > issueKeys.Count);
            Log.Debug($"Found {issueKeys.Count} issue(s) to sync");
            return issueKeys;
        }

        public IEnumerable<JToken> GetAllIssuesToSync(DateTime newerThan, SynchronizationContext context)
        {
            // DateTime.MaxValue acts as the marker for no upper bound and is passed on unchanged
            // by GetIssuesToSync.
            return GetAllIssuesToSync(newerThan, DateTime.MaxValue, context);
        }

        /// <summary>
        /// Same paging as GetAllIssuesToSyncKeys but keeps the whole issue JSON from the search
        /// response rather than just the key.
        /// </summary>
        public IEnumerable<JToken> GetAllIssuesToSync(DateTime newerThan, DateTime olderThan, SynchronizationContext context)
        {
            
            var issues = new List<JToken>();

            var startAt = 0;
            var totalQueryResults = 0;
            do {
                issues.AddRange(GetIssuesToSync(newerThan, olderThan, startAt, 10, context, out totalQueryResults));
                startAt += 10;
            }
            while (totalQueryResults > issues.Count);
            Log.Debug($"Found {issues.Count} issue(s) to sync");
            return issues;
        }

        public List<JToken> GetIssuesToSync(DateTime newerThan, DateTime olderThan, int startAt, int maxResults, SynchronizationContext context, out int total)
        {
            var issues = new List<JToken>();

            // Both cutoffs are moved into the Jira user's time zone before the JQL is built;
            // MaxValue skips conversion so it keeps meaning "no upper bound".
            dynamic results = Query(startAt, maxResults, AdjustCutoffTime(newerThan, context), olderThan != DateTime.MaxValue ? AdjustCutoffTime(olderThan, context) : DateTime.MaxValue, context.SyncProfile);
            // total is the match count for the whole query, not the size of this page; the paging
            // loops above use it as their stop condition.
            total = int.Parse(results["total"].ToString());
            IEnumerable<JToken> fetchedIssues = ((IEnumerable<JToken>)results["issues"]).Select(foo => foo.Value<JToken>());

            issues.AddRange(fetchedIssues);
            return issues;
        }
        #endregion

        /// <summary>
        /// Returns the linked work item id as a string only when the profile's custom field exists
        /// on the issue and holds an integer. A missing field, an empty value or text such as "12a"
        /// each yield null, and only the last of these is logged as a warning.
        /// </summary>
        public string GetTfsWorkItemIdFromIssue(JToken issue, SyncProfile syncProfile)
        {
            var workItemCustomField = issue["fields"][syncProfile.JiraTfsCustomFieldId];
            string workItemId = null;
            if (workItemCustomField == null)
                Log.Debug("Custom field " + syncProfile.JiraTfsCustomFieldId + " not found in JIRA in issue " + issue["key"].Value<string>());
            else
            {
                workItemId = workItemCustomField.Value<string>();
                if (string.IsNullOrEmpty(workItemId))
                    return null;
                int num;
                if (!int.TryParse(workItemId, out num))
                {
                    Log.Warn("Custom field " + syncProfile.JiraTfsCustomFieldId + " in issue " + issue["key"].Value<string>() + " contains invalid (non-number) value: \"" + workItemId + "\"");
                    return null;
                }
            }
            // Reached only when the field was absent or held a valid number; the absent case was
            // logged above and returns null here.
            if (workItemCustomField == null)
                return null;
            else return workItemId;
        }

        #region Single issue queries

        /// <summary>
        /// Returns Jira's server information, including its server time.
        /// </summary>
        public JToken GetServerInfo(SyncProfile profile)
        {
            var url = profile.JiraUrl + "/rest/api/latest/serverInfo?_=" + DateTime.Now.Ticks;
            return JsonService.GetJson(url, profile.JiraUser, profile.JiraPassword);
        }

        /// <summary>
        /// Requests rendered fields and the changelog along with the issue; UpdateIssue and
        /// EnsureParentExists read the issue through this method.
        /// </summary>
        public JToken GetIssue(string issueKey, SyncProfile syncProfile)
        {
            var url = syncProfile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "?expand=renderedFields,changelog&_=" + DateTime.Now.Ticks;
            return JsonService.GetJson(url, syncProfile.JiraUser, syncProfile.JiraPassword);
        }

        public virtual JToken GetIssueForProfile(string issueKey, SyncProfile profile)
        {
            var url = profile.JiraUrl + "/rest/api/latest/issue/" + issueKey + "?expand=renderedFields,changelog&_=" + DateTime.Now.Ticks;
            return JsonService.GetJson(url, profile.JiraUser, profile.JiraPassword);
        }

        #endregion

        #region Issue create/update/delete

        /// <summary>
        /// Order matters: the issue must exist before its key can be written to the work item, and
        /// UpdateIssue at the end reads that key back from the work item, so it must run after the
        /// save succeeds.
        /// </summary>
        public string CreateJiraIssueFromTfs(IItem workItem, bool noSubtaskSync, out List<Tuple<string, int>> createdSubs, SynchronizationContext context, CancellationToken cancellationToken) {
            var issueKey = (string)CreateIssue(workItem, noSubtaskSync, out createdSubs, context, cancellationToken)["key"];

            // This only sets the key on the in-memory work item; nothing reaches TFS until
            // ValidateAndSaveWorkItem below.
            SaveJiraIssueKeyInWorkItem(issueKey, workItem, context.SyncProfile);

            bool commentLinkedUsingHistory = context.SyncProfile.UseTfsHistory;

            try {
                TfsService.ValidateAndSaveWorkItem(workItem, context, cancellationToken);

                var message = $"Linked TFS work item #{workItem.Id} with JIRA issue {issueKey}";
                Log.Info(commentLinkedUsingHistory ? $"{message} (history set)" : $"{message} (custom field value set)");
            }
            catch(Exception e) {
                // When the work item cannot be saved, the new Jira issue would carry no link back,
                // so it is deleted; a failed delete is only logged and the linking error below is
                // still thrown.
                TryDeleteJiraIssue(issueKey, context.SyncProfile);

                throw new Exception($"Error linking TFS work item #{workItem.Id} with JIRA issue key {issueKey}" +
                    (commentLinkedUsingHistory ? " (error setting history)" : " (error setting custom field value)"), e);
            }

            // A second pass that pushes the work item's mapped fields, transitions and logged time
            // onto the issue just created.
            UpdateIssue(workItem, context);
            return issueKey;
        }


        /// <summary>
        /// The key goes into the work item's history text when the profile uses TFS history,
        /// otherwise into the TFS custom field named by the profile.
        /// </summary>
        private void SaveJiraIssueKeyInWorkItem(string issueKey, IItem workItem, SyncProfile syncProfile)
        {
            if (syncProfile.UseTfsHistory)
            {
                workItem.History = tfsSynchronizedIssueCaster.CreateCommentTextContainingIssueKey(issueKey, syncProfile);
            }
            else
            {
                workItem.Fields[syncProfile.TfsJiraCustomFieldName] = issueKey;
            }
        }

        private void TryDeleteJiraIssue(string issueKey, SyncProfile syncProfile)
        {
            try
            {
                DeleteIssue(issueKey, syncProfile);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("There was a problem with deleting JIRA issue: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds the issue model, POSTs it and expects 201 Created, then moves the issue to a
        /// sprint, logs TFS time and creates an empty comment mapping. Any error before the POST
        /// returns is wrapped with the work item's id, type and state. createdSubs is filled only
        /// when a parent had to be synchronized first.
        /// </summary>
        public JContainer CreateIssue(IItem workItem, bool noSubtaskSync, out List<Tuple<string, int>> createdSubs, SynchronizationContext context, CancellationToken cancellationToken)
        {
            createdSubs = null;
            double tfsTimeSpent;
            string issueKey;
            JContainer createdIssue;

            try
            {
                var url = context.SyncProfile.JiraUrl + "/rest/api/latest/issue?_=" + DateTime.Now.Ticks;
                var data = PrepareJiraIssueModelForNewIssue(workItem, noSubtaskSync, out createdSubs, out tfsTimeSpent, context, cancellationToken);
                // The sprint value is taken out of the payload and applied after creation through
                // the sprints service.
                var sprintDetails = data.GetSprintField();
                data.RemoveSprintField();
                logDebugInfoOfDataForNewIssue(data);
                createdIssue = JsonService.PostJson(url, context.SyncProfile.JiraUser, context.SyncProfile.JiraPassword, data, HttpStatusCode.Created);
                issueKey = (string)createdIssue["key"];
                Log.Info(string.Format("Created JIRA issue {0} from work item #{1} of {2} type which is in {3} state", issueKey, workItem.Id, workItem.TypeName, workItem.State));
                // Sprint failures are logged as warnings and never fail the creation.
                TryAddIssueToSprint(sprintDetails, issueKey, context.SyncProfile);
            }
            catch(Exception e) {
                throw new Exception(string.Format("Error creating JIRA issue from work item #{0} of {1} type ", workItem.Id, workItem.TypeName) +
                        string.Format("which is in {0} state", workItem.State), e);
            }

            // Runs with calculateNewEstimate false, so the worklog request uses
            // adjustEstimate=leave and the new issue's remaining estimate is not reduced by time
            // already spent in TFS.
            MaybeUpdateIssueLoggedTime(tfsTimeSpent, issueKey, workItem.Id, false, context.SyncProfile);

            try {
                // Comment pairs are only needed when comments can flow from Jira, so
                // TFS-to-Jira-only profiles get no property.
                if (context.SyncProfile.CommentSyncDirection != ESynchronizationDirection.TFS2Jira) {
                    SaveCommentMappingFor(issueKey, new List<KeyValuePair<int, int>>(), context.SyncProfile);
                }
            }
            catch (Exception ex) {

                throw new Exception($"Error creating comment mapping for JIRA issue {issueKey}", ex);
            }

            RealtimeSynchronizationAnalyticsService.IssueCreatedEvent();
            return createdIssue;
        }

        /// <summary>
        /// Logs each field of the outgoing payload at debug level; null values print as
        /// "***null***" so they stand apart from empty strings.
        /// </summary>
        private void logDebugInfoOfDataForNewIssue(JiraIssueTransitionerService.IssueUpdateData data) {
            Log.Debug("Trying to create JIRA Issue with following data: ");
            if(data.fields == null) {
                Log.Debug("there are no fields in JIRA Issue data.");
                return;
            }
            foreach(var field in data.fields) {
                Log.Debug($"\t{field.Key}: {PrintableFieldValue(field.Value)}");
            }
        }

        /// <summary>
        /// Reads the current Jira issue, computes changed fields and the time difference, logs the
        /// missing time, then lets the transitioner move the issue and apply the data. Throws when
        /// the work item cannot name its Jira issue or the issue cannot be fetched.
        /// </summary>
        public void UpdateIssue(IItem workItem, SynchronizationContext context)
        {
            // Profiles that keep the key in a custom field need that field on the work item;
            // history-based profiles skip this check.
            if (!workItem.Fields.Contains(context.SyncProfile.TfsJiraCustomFieldName) && !context.SyncProfile.UseTfsHistory) {
                throw new Exception("Error updating JIRA issue with data from TFS work item #" + workItem.Id + " - work item does not contain custom field " + context.SyncProfile.TfsJiraCustomFieldName);
            }

            // An absent key becomes an empty string so the single check below covers both absent
            // and empty.
            var issueKey = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, context.SyncProfile).Match(
                key => key, () => string.Empty);
            if (string.IsNullOrEmpty(issueKey))
            {
                throw new Exception(string.Format("Error updating Jira issue with data from TFS work item #{0} - work item did not contain issue key", workItem.Id));
            }

            JToken issue = GetIssue(issueKey, context.SyncProfile);
            if (issue == null) {
                throw new Exception("Unable to retrieve JIRA issue " + issueKey + " to update with data from TFS work item #" + workItem.Id);
            }

            double tfsCompletedWorkTime;
            // Jira reports timespent in seconds; dividing by 60 gives minutes, the unit used for
            // the TFS completed work.
            double timeSpentInJira = GetTimeSpentValue((issue["fields"])["timespent"]);
            var fieldsMeta = GetCachedFieldsMetadata(context.SyncProfile);
            var linkedFields = FieldMapper.GetJiraFieldsMapped(context.SyncProfile.FieldMappings, false);

            var fieldMappingWithMeta = GetFieldMappingWithMeta(context.SyncProfile);
            // Returns null when no mapped field differs from the issue; the data != null check
            // below then skips the PUT and the sprint move.
            var data = PrepareJiraIssueModelForIssueUpdate(fieldMappingWithMeta, fieldsMeta, issue, workItem, context, out tfsCompletedWorkTime);

            // Only the difference is logged. With 3600 s in Jira (60 min) and 90 min completed in
            // TFS, a 30m worklog is added; when TFS shows less than Jira the result is negative
            // and nothing is logged.
            double timeSpentToLog = tfsCompletedWorkTime - timeSpentInJira;
            MaybeUpdateIssueLoggedTime(timeSpentToLog, issueKey, workItem.Id, true, context.SyncProfile);

            try {
                // Runs even when data is null, so a status transition can happen with no field
                // changes.
                bool commentAdded = JiraIssueTransitionerService.TransitionAndUpdateIssueIfNeeded(fieldMappingWithMeta, fieldsMeta, linkedFields, issue, workItem, data, context);

                if (data != null) {
                    var sprintDetails = data.GetSprintField();
                    data.RemoveSprintField();
                    // When the transitioner reports a comment added, this PUT is skipped and only
                    // the sprint move below runs.
                    if (!commentAdded) {
                        UpdateIssue(context.SyncProfile.JiraUrl, context.SyncProfile.JiraUser, context.SyncProfile.JiraPassword, issueKey, data);
                    }
                    TryAddIssueToSprint(sprintDetails, issueKey, context.SyncProfile);
                    Log.Info("Updated JIRA issue " + issueKey + " with data from TFS work item #" + workItem.Id);
                }
            }
            catch(Exception e) {
                throw new Exception("Error updating JIRA issue " + issueKey + " with data from TFS work item #" + workItem.Id, e);
            }

            // Recorded even when no field changed, since reaching this line means the issue was
            // compared with the work item.
            InitialSyncLogService.AddLog(context.SyncProfile, InitialSyncLogType.Synchronized, string.Format("Work item #{0} was synchronized with issue {1}.", workItem.Id, issueKey));
            RealtimeSynchronizationAnalyticsService.IssueUpdatedEvent();
        }

        /// <summary>
        /// Sends a PUT that carries only the TFS id custom field, leaving every other field on the
        /// issue as it is.
        /// </summary>
        public void UpdateIssueCustomField(string issueKey, string workItemId, SyncProfile syncProfile) {
            var jsonWithNewCustomFieldValue = new JiraIssueTransitionerService.IssueUpdateData();
            jsonWithNewCustomFieldValue.fields[syncProfile.JiraTfsCustomFieldId] = workItemId;

            UpdateIssue(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword, issueKey, jsonWithNewCustomFieldValue);
            Log.Info(string.Format("Linked JIRA issue {0} with TFS work item #{1} (custom field value set)", issueKey ,workItemId));
        }

        /// <summary>
        /// Each call builds a new mapping object from the profile's mappings; nothing here is
        /// cached.
        /// </summary>
        private FieldMappingWithMeta GetFieldMappingWithMeta(SyncProfile syncProfile)
        {
            return new FieldMappingWithMeta(syncProfile, new JiraMetaData(new JiraService()));
        }

        /// <summary>
        /// Fetches the issue first only to log which work item it was linked to, then clears the
        /// link by writing an empty string into the custom field.
        /// </summary>
        public void UnlinkIssue(string issueKey, SyncProfile syncProfile)
        {
            var issue = GetIssue(issueKey, syncProfile);
            var tfsId = GetTfsWorkItemIdFromIssue(issue, syncProfile);
            var jsonWithNullCustomField = new JiraIssueTransitionerService.IssueUpdateData();
            jsonWithNullCustomField.fields[syncProfile.JiraTfsCustomFieldId] = "";

            UpdateIssue(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword, issueKey, jsonWithNullCustomField);
            Log.Info(string.Format("Unlinked JIRA issue {0} that was previously linked with TFS work item #{1}", issueKey, tfsId));
        }

        /// <summary>
        /// A null sprint value means the payload had no sprint field, and nothing is sent.
        /// </summary>
        private void TryAddIssueToSprint(JiraSprintsService.JiraSprintFieldValue sprintDetails, string issueKey, SyncProfile syncProfile)
        {
            if (sprintDetails != null)
            {
                try
                {
                    // The sprint value is passed as its string form together with its value type.
                    JiraSprintsService.MoveIssueToSprint(syncProfile, issueKey, (string)sprintDetails, sprintDetails.ValueType);
                }
                catch (Exception ex)
                {
                    Log.WarnFormat("Issue {0} cannot be added to sprint: {1}", issueKey, ex.Message);
                }
            }
        }

        /// <summary>
        /// Minutes are rounded to a whole number first; 0.4 rounds to 0 and negatives stay
        /// negative, and in both cases no worklog is posted. Math.Round defaults to banker's
        /// rounding, so 2.5 becomes 2.
        /// </summary>
        private void MaybeUpdateIssueLoggedTime(double timeSpent, string issueKey, int workItemId, bool calculateNewEstimate, SyncProfile syncProfile) {
            int roundedTimeSpentInMinutes = Convert.ToInt32(Math.Round(timeSpent));
            if (roundedTimeSpentInMinutes > 0) {
                try {
                    UpdateIssueLoggedTime(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword, issueKey, roundedTimeSpentInMinutes, calculateNewEstimate);
                    Log.Info("Updated JIRA issue " + issueKey + " logged time with data from TFS work item #" + workItemId);
                }
                catch(Exception e) {
                    throw new Exception("Error updating JIRA issue " + issueKey + " logged time with data from TFS work item #" + workItemId, e);
                }
            }
        }

        /// <summary>
        /// Any failure to read a number, including a missing or null timespent, yields 0 minutes,
        /// so an issue with no logged time has the full TFS time logged against it.
        /// </summary>
        private double GetTimeSpentValue(object timeSpentObject)
        {
            try
            {
                // The invariant culture keeps "7200" or "7200.0" parsing the same on any machine
                // locale; 7200 seconds returns 120.
                return double.Parse(timeSpentObject.ToString(), CultureInfo.InvariantCulture) / 60.0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The suffix is appended directly to the HTML body; the returned value is the id of the
        /// new comment, parsed from the 201 response.
        /// </summary>
        public int AddComment(string issueKey, string commentHtml, string suffix, SyncProfile syncProfile) {
            var comment = new Dictionary<string, object>();
            comment["body"] = commentHtml + suffix;
            return int.Parse((JsonService.PostJson(syncProfile.JiraUrl + Api + "issue/" + issueKey + "/comment?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword, comment, HttpStatusCode.Created))["id"].ToString());
        }

        /// <summary>
        /// Removes the issue together with its subtasks, through the static overload below.
        /// </summary>
        public void DeleteIssue(string issueKey, SyncProfile syncProfile)
        {
            Log.Debug("Deleting JIRA issue " + issueKey);
            DeleteIssue(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword, issueKey);
            Log.Info("Deleted JIRA issue " + issueKey);
        }

        #endregion

        #region Util

        /// <summary>
        /// Connection works only if the project list comes back non-empty; otherwise GetProjects
        /// throws.
        /// </summary>
        public void TestConnection(string url, string u, string p) {
            GetProjects(url, u, p);
        }

        public JContainer GetProjects(string url, string u, string p) {
            var projects = JsonService.GetJson(url + Api + "project/?_=" + DateTime.Now.Ticks, u, p);
            // An empty list is treated as a failed login rather than as a Jira with no projects.
            if (projects == null || !projects.HasValues) {
                throw new Exception("Empty project list - probably not authenticated");
            }

            return projects;
        }

        /// <summary>
        /// Returns the project's key and name, or null when the GET yields no JSON.
        /// </summary>
        public KeyValuePair<string, string>? GetProject(SyncProfile syncProfile, string jiraProject) {
            var project = JsonService.GetJson(syncProfile.JiraUrl + Api + "project/" + jiraProject + "?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword);
            if (project != null) {
                return new KeyValuePair<string, string>((string)project["key"], (string)project["name"]);
            }

            return null;
        }

        public static JContainer GetCreateMeta(SyncProfile syncProfile) {
            return GetCreateMeta(syncProfile.JiraUrl, syncProfile.JiraProject, syncProfile.JiraUser, syncProfile.JiraPassword);
        }

        /// <summary>
        /// expand=projects.issuetypes.fields makes the response include every field of every issue
        /// type in the project; both the field list and the metadata builder walk that structure.
        /// </summary>
        private static JContainer GetCreateMeta(string url, string project, string user, string password) {
            return JsonService.GetJson(url + Api + "issue/createmeta?projectKeys=" + project + "&expand=projects.issuetypes.fields&_=" + DateTime.Now.Ticks, user, password);
        }

        #endregion

        #region Comment mappings

        /// <summary>
        /// Reads the stored pairs in their stored order. Each element is an object with integer
        /// "Key" and "Value" members.
        /// </summary>
        public List<KeyValuePair<int, int>> GetCommentMappingFor(string issueKey, SyncProfile syncProfile) {
            var mappings = new List<KeyValuePair<int, int>>();
            try {
                var properties = (JToken)JsonService.GetJson(syncProfile.JiraUrl + Api + "issue/" + issueKey + "/properties/" + CommentsProperty + "?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword);
                var propertyValues = properties["value"] as JArray;
                if (propertyValues != null)
                {
                    for (var i = 0; i < propertyValues.Count; i++)
                    {
                        mappings.Add(new KeyValuePair<int, int>(propertyValues[i]["Key"].Value<int>(), propertyValues[i]["Value"].Value<int>()));
                    }
                }
            }
            catch (HttpNotFoundException)
            {
                // A missing property is created empty so later saves and reads find it. The caller
                // then gets an empty list. Other failures pass to the caller, so stored pairs are
                // not overwritten.
                Log.Debug("Comment mappings do not exist for issue " + issueKey);
                SaveCommentMappingFor(issueKey, mappings, syncProfile);
            }

            return mappings;
        }

        /// <summary>
        /// The pairs are sent as the whole property value, replacing what was stored; an empty list
        /// stores an empty array.
        /// </summary>
        public void SaveCommentMappingFor(string issueKey, IEnumerable<KeyValuePair<int, int>> mappings, SyncProfile syncProfile) {
            var statuses = new List<HttpStatusCode>();
            statuses.Add(HttpStatusCode.Created);
            // Both 201 and 200 are accepted, covering a property that is newly created and one
            // that is replaced.
            statuses.Add(HttpStatusCode.OK);
            JsonService.PutJson(syncProfile.JiraUrl + Api + "issue/" + issueKey + "/properties/" + CommentsProperty + "?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword, mappings, statuses);
            Log.Debug("Comment mappings added for issue " + issueKey);
        }

        /// <summary>
        /// Expects 204 No Content; any other status is left to JsonService to report.
        /// </summary>
        public void DeleteCommentMappingFor(string issueKey, SyncProfile syncProfile) {
            Log.Debug("Attempt to delete comment mappings from issue " + issueKey);
            JsonService.DeleteJson(syncProfile.JiraUrl + Api + "issue/" + issueKey + "/properties/" + CommentsProperty + "?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword, null, HttpStatusCode.NoContent);
            Log.Debug("Comment mappings removed from issue " + issueKey);
        }

        #endregion

        #region Fields meta

        /// <summary>
        /// Same field list as the overload below, with the single timetracking field split into the
        /// three pseudo fields that the metadata uses.
        /// </summary>
        public List<KeyValuePair<string, string>> GetFieldsWithKeyLike(SyncProfile syncProfile, string filter) {
            var list = GetFieldsWithKeyLike(filter, syncProfile.JiraUrl, syncProfile.JiraProject, syncProfile.JiraUser, syncProfile.JiraPassword);
            ExplodeTimeTrackingField(list);
            return list;

        }

        private void ExplodeTimeTrackingField(List<KeyValuePair<string, string>> customFieldsList)
        {
            // RemoveAll returns how many entries were removed, so the three pseudo fields appear
            // only when Jira listed timetracking.
            if (customFieldsList.RemoveAll(customField => customField.Key == "timetracking") >  0)
            {
                // These keys match the pseudo-field keys registered in GetFieldsMetadata, so the
                // list and the metadata line up.
                customFieldsList.Add(new KeyValuePair<string, string>("timetrackingestimated", "Time Tracking Estimated"));
                customFieldsList.Add(new KeyValuePair<string, string>("timetrackingremaining", "Time Tracking Remaining"));
                customFieldsList.Add(new KeyValuePair<string, string>("timetrackinglogged", "Time Tracking Logged"));
            }
        }

        /// <summary>
        /// Walks the fields of every issue type in the project's create-meta. The dictionary holds
        /// each field id once even when several issue types share it, and the name from the last
        /// issue type wins.
        /// </summary>
        public List<KeyValuePair<string, string>> GetFieldsWithKeyLike(string filter, string url, string project, string user, string password) {
            var customFields = new Dictionary<string, string>();

            var i = GetCreateMeta(url, project, user, password)["projects"].Children()["issuetypes"].Values();
            if (i != null) {
                foreach (var issueType in i) {
                    MaybeAddFieldsForIssueType(filter, issueType, customFields);
                }
            }

            var resultList = customFields.ToList();
            // Status and Resolution are not regular create-meta fields, so they are added as
            // pseudo entries, only to the unfiltered list.
            if (string.IsNullOrEmpty(filter))
            {
                resultList.Add(new KeyValuePair<string, string>("###TFS4JIRA###.JIRA.Status", "Status"));
                resultList.Add(new KeyValuePair<string, string>("###TFS4JIRA###.JIRA.Resolution", "Resolution"));
            }
            return resultList;
        }

        /// <summary>
        /// Filters by the profile's JiraTfsCustomFieldId, so only text-field or text-area fields
        /// whose id starts with it qualify; returns the first match in the dictionary's order, or
        /// null when none match.
        /// </summary>
        public KeyValuePair<string, string>? GetCustomField(SyncProfile syncProfile, string jiraTfsCustomFieldId)
        {
            List<KeyValuePair<string, string>> allPossibleJiraCustomFields = this.GetFieldsWithKeyLike(syncProfile.JiraTfsCustomFieldId, syncProfile.JiraUrl, syncProfile.JiraProject, syncProfile.JiraUser, syncProfile.JiraPassword);
            if (allPossibleJiraCustomFields.Count <= 0)
                return new KeyValuePair<string, string>?();
            else
                return new KeyValuePair<string, string>?(allPossibleJiraCustomFields[0]);
        }

        /// <summary>
        /// Drops both cached entries for the profile, so the next metadata read goes back to Jira.
        /// </summary>
        public void ClearFieldsMetadataCache(SyncProfile syncProfile)
        {
            Guid profileGuid = syncProfile.Guid;
            Log.DebugFormat("Clearing FieldsMetadata cache for profile {0}", profileGuid);

            _fieldsMetadataCache.Remove(profileGuid);
            _jiraUserFieldMetadataCache.Remove(profileGuid);
        }

        /// <summary>
        /// Refetches when the profile has no entry or its entry is older than 300 seconds, then
        /// hands out a copy.
        /// </summary>
        public Dictionary<string, JiraFieldMeta> GetCachedFieldsMetadata(SyncProfile syncProfile)
        {
            Guid profileGuid = syncProfile.Guid;

            if (!_fieldsMetadataCache.ContainsKey(profileGuid) || _fieldsMetadataCache[profileGuid].ShouldBeRecached(MAX_FIELDSMETADATA_CACHE_AGE_IN_SECONDS))
            {
                Log.Debug("Fetching new FieldsMetadata");
                Dictionary<string, JiraFieldMeta> jiraFieldMeta = this.GetFieldsMetadata(syncProfile);

                _fieldsMetadataCache[profileGuid] = new CachedObject<Dictionary<string, JiraFieldMeta>>(jiraFieldMeta);
            }

            // Callers get a copy, so changes they make to the metadata never reach the cached
            // entry.
            return DeepCopyOf(_fieldsMetadataCache[profileGuid].Value);
        }

        /// <summary>
        /// Copies the dictionary and clones each value; a null source returns null.
        /// </summary>
        public static Dictionary<string, JiraFieldMeta> DeepCopyOf(Dictionary<string, JiraFieldMeta> source)
        {
            if (source == null)
            {
                return null;
            }

            return source.ToDictionary(jiraFieldMeta => jiraFieldMeta.Key, jiraFieldMeta => jiraFieldMeta.Value.Clone());
        }

        /// <summary>
        /// Starts with pseudo fields for status, resolution, both issue-type kinds and the three
        /// time-tracking parts, then adds every named create-meta field. Each key keeps its first
        /// entry, so the pseudo "issuetype" built from the issue type list wins over create-meta's
        /// own, and shared fields keep the first issue type's data.
        /// </summary>
        public Dictionary<string, JiraFieldMeta> GetFieldsMetadata(SyncProfile syncProfile)
        {
            var meta = new Dictionary<string, JiraFieldMeta>();

            var issueTypes = GetCreateMeta(syncProfile)["projects"].Children()["issuetypes"].Values();
            // When create-meta has no issue types the result is empty, without even the pseudo
            // fields.
            if (issueTypes == null)
            {
                return meta;
            }

            meta.Add("###TFS4JIRA###.JIRA.Status", GetStatusFieldMetadata(syncProfile));
            meta.Add("###TFS4JIRA###.JIRA.Resolution", GetResolutionFieldMetadata(syncProfile));
            meta.Add("issuetype", GetIssueTypeFieldMetadata(syncProfile, false));
            meta.Add("###TFS4JIRA###.JIRA.subtask.issuetype", GetIssueTypeFieldMetadata(syncProfile, true));
            meta.Add("timetrackingestimated", GetTimeTrackingEstimatedFieldMeta("Time Tracking Estimated"));
            meta.Add("timetrackinglogged", GetTimeTrackingLoggedFieldMeta("Time Tracking Logged"));
            meta.Add("timetrackingremaining", GetTimeTrackingRemainingFieldMeta("Time Tracking Remaining"));

            foreach (var issueType in issueTypes)
            {
                var fields = issueType["fields"];
                foreach (var field in fields)
                {
                    var firstToken = field.First();
                    // Fields without a "name" are skipped.
                    if (firstToken["name"] != null)
                    {
                        string fieldName = ((JProperty) field).Name;
                        if (!meta.ContainsKey(fieldName))
                        {
                            meta.Add(fieldName, GetFieldMetadata(syncProfile, firstToken));
                        }
                    }
                }
            }

            // Order matters: "-error-" is inserted at index 0 and "-empty-" is appended after it.
            // Status ends with [-error-], Resolution with [-error-, -empty-], issuetype with
            // [-error-, -skip-] and the subtask issue type with [-skip-] only.
            AddRaiseErrorOption(meta);
            AddEmptyOption(meta);

            return meta;
        }

        /// <summary>
        /// Appends an "-empty-" default option to every field except status and both issue-type
        /// entries, creating the option list when it is null.
        /// </summary>
        private static void AddEmptyOption(Dictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            var fieldsWithoutEmptyOption = new[] {
                "###TFS4JIRA###.JIRA.Status",
                "issuetype",
                "###TFS4JIRA###.JIRA.subtask.issuetype"};
            foreach (var fieldMetadata in fieldsMetadata.Where(fieldMetadata => !fieldsWithoutEmptyOption.Contains(fieldMetadata.Key)))
            {
                if (fieldMetadata.Value.AllowedDefaultValuesWithLabels == null)
                {
                    fieldMetadata.Value.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
                }
                fieldMetadata.Value.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel { Value = "-empty-", Label = "Empty value" });
            }
        }

        /// <summary>
        /// Puts "-error-" first in every field's default options except the subtask issue type.
        /// </summary>
        private static void AddRaiseErrorOption(Dictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            var fieldsWithoutRaiseErrorOption = new[] {
                "###TFS4JIRA###.JIRA.subtask.issuetype"};
            foreach (var fieldMetadata in fieldsMetadata.Where(fieldMetadata => !fieldsWithoutRaiseErrorOption.Contains(fieldMetadata.Key)))
            {
                if (fieldMetadata.Value.AllowedDefaultValuesWithLabels == null)
                {
                    fieldMetadata.Value.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
                }
                fieldMetadata.Value.AllowedDefaultValuesWithLabels.Insert(0, new ValueWithLabel { Value = "-error-", Label = "Raise error" });
            }
        }

        /// <summary>
        /// Null mapping or a Jira field missing from the cached metadata both return null.
        /// </summary>
        public JiraFieldMeta GetFieldMetadata(SyncProfile syncProfile, FieldMapping mapping) {
            if (mapping == null)
                return null;

            var fieldsMetadata = GetCachedFieldsMetadata(syncProfile);
            if (fieldsMetadata.ContainsKey(mapping.JiraField)) {
                return fieldsMetadata[mapping.JiraField];
            }

            return null;
        }


        /// <summary>
        /// Asks the cloud deployment service, without credentials, whether the given Jira URL holds
        /// a license for this build version; the URL is URL-encoded so it can travel as a query
        /// value.
        /// </summary>
        public License CheckLicenseForOnDemandJira(string jiraUrl) {
            var checkUrl = BuildInfo.Tfs4JiraOdDeploymentUrl + "/rest/synchronizer";
            JContainer json = JsonService.GetJson(checkUrl + "?myVersion=" + BuildInfo.Version + "&url="
                    + HttpUtility.UrlEncode(jiraUrl), null, null);
            // A true "error" flag turns into an UnknownError license carrying the server's
            // message, or an empty one when none is given.
            if (json["error"] != null && json["error"].Value<bool>()) {
                string message = "Unkonwn error during checking Jira License. TFS4JIRA Cloud server returned: " +
                        (json["errorMessage"] != null ? json["errorMessage"].Value<string>() : "");

                return new License(LicenseError.UnknownError, message);
            }

            var granted = json["granted"].Value<bool>();
            var isEvaluation = json["isEvaluation"].Value<bool>();

            return new License(granted, isEvaluation);
        }

        /// <summary>
        /// Checks the Jira-side add-on and runs through its answer in order: an error flag, not
        /// allowed, no evaluation flag (taken as an add-on older than 4.2), then the maintenance
        /// date.
        /// </summary>
        public License CheckLicenseForBtfJira(string jiraUrl, string jiraUser, string jiraPassword) {
            var checkUrl = jiraUrl + "/rest/com.evleno.jira.plugins.bork/1.0/sync/information?version=" + BuildInfo.Version;

            try {
                JContainer json = JsonService.GetJson(checkUrl, jiraUser, jiraPassword);

                if (json["error"] != null && json["error"].Value<bool>()) {
                    string message = json["errorMessage"].Value<string>();
                    return new License(LicenseError.UnknownError, message);
                }

                if (!json["allowed"].Value<bool>()) {
                    var message = "";
                    return new License(LicenseError.Invalid, message);
                }

                if (json["isEvaluation"] == null) {
                    var pluginVersion = json["pluginVersion"];
                    var pluginVersionText = pluginVersion != null ? $"({pluginVersion.Value<string>()})": "";
                    var message = $"You have too old version of TFS4JIRA plug-in {pluginVersionText}, please update plug-in to at least version 4.2";
                    return new License(LicenseError.AddOnTooOld, message);
                }

                var isEvaluation = json["isEvaluation"].Value<bool>();
                var maintenanceExpiration = json["maintenanceExpiration"] != null ? json["maintenanceExpiration"].Value<string>() : "";
                try {

                    // The license is valid when maintenance expiration falls on or after this
                    // build's date, both parsed as "d-MM-yyyy" with the current culture.
                    var validLicense =
                        DateTime.ParseExact(maintenanceExpiration, "d-MM-yyyy", null)
                        >=
                        DateTime.ParseExact(BuildInfo.SynchronizerBuildDate, "d-MM-yyyy", null);

                    return new License(validLicense, isEvaluation);
                }
                catch (FormatException) {
                    return new License(LicenseError.UnknownError, "We could not parse license dates.");
                }

            }
            catch (HttpNotFoundException e) {
                var message = "TFS4JIRA add-on was not found in your Jira. Please install TFS4JIRA add-on in your Jira instance.";
                Log.Error(message, e);
                return new License(LicenseError.AddOnNotFound, message);
            }
            catch (Exception e) {
                var message = "Unknown exception occured when checking TFS4JIRA plugin license. Exception message: " + e.Message;
                Log.Error(message, e);
                return new License(LicenseError.UnknownError, message);
            }
        }

        /// <summary>
        /// Builds issue-type metadata from Jira's full issue type list, keeping only subtask types
        /// when subtasks is true and only standard types otherwise, sorted by value. Its only
        /// default option is "-skip-".
        /// </summary>
        private static JiraFieldMeta GetIssueTypeFieldMetadata(SyncProfile syncProfile, bool subtasks)
        {
            var issueTypes = (JContainer)JsonService.GetJson(syncProfile.JiraUrl + Api + "issuetype?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword);
            var fieldMetadata = new JiraFieldMeta
            {
                Name = "Issue Type",
                Type = "String",
                AllowedValues = new List<ValueWithLabel>(),
                HasCompoundValue = true,
                CompoundValueAttributeName = "name",
                AllowedDefaultValuesWithLabels = new List<ValueWithLabel>()
            };

            foreach (var issueType in issueTypes)
            {
                if (subtasks && (bool)issueType["subtask"]) {
                    fieldMetadata.AllowedValues.Add((string)issueType["name"]);
                }
                else if (!subtasks && !(bool)issueType["subtask"]) {
                    fieldMetadata.AllowedValues.Add((string)issueType["name"]);
                }
            }

            fieldMetadata.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel { Value = "-skip-", Label = "Do nothing" });
            fieldMetadata.AllowedValues = fieldMetadata.AllowedValues
                .OrderBy(v => v)
                .ToList();
            return fieldMetadata;
        }

        private static JiraFieldMeta GetResolutionFieldMetadata(SyncProfile syncProfile)
        {
            // Lists every resolution from Jira; values are matched by their "name" attribute and
            // sorted.
            var issueResolutions = (JContainer)JsonService.GetJson(syncProfile.JiraUrl + Api + "resolution?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword);
            var fieldMetadata = new JiraFieldMeta
            {
                Name = "Resolution",
                Type = "String",
                AllowedValues = new List<ValueWithLabel>(),
                HasCompoundValue = true,
                CompoundValueAttributeName = "name"
            };

            foreach (var issueType in issueResolutions)
            {
                fieldMetadata.AllowedValues.Add((string)issueType["name"]);
            }

            fieldMetadata.AllowedValues = fieldMetadata.AllowedValues
                .OrderBy(v => v)
                .ToList();
            return fieldMetadata;
        }

        private static JiraFieldMeta GetStatusFieldMetadata(SyncProfile syncProfile)
        {
            // Lists every status name in Jira, sorted, with no default options of its own.
            var issueStatuses = (JContainer)JsonService.GetJson(syncProfile.JiraUrl + Api + "status?_=" + DateTime.Now.Ticks, syncProfile.JiraUser, syncProfile.JiraPassword);
            var fieldMetadata = new JiraFieldMeta
            {
                Name = "Status",
                Type = "String",
                AllowedValues = new List<ValueWithLabel>(),
                HasCompoundValue = true,
                CompoundValueAttributeName = "name"
            };

            foreach (var issueType in issueStatuses)
            {
                fieldMetadata.AllowedValues.Add((string)issueType["name"]);
            }

            fieldMetadata.AllowedValues = fieldMetadata.AllowedValues
                .OrderBy(v => v)
                .ToList();

            return fieldMetadata;
        }

        /// <summary>
        /// Converts one create-meta field into metadata. Arrays are classified by their item type;
        /// groups and projects are compound values matched by "name" or "key", and other types take
        /// their allowed values from create-meta.
        /// </summary>
        private JiraFieldMeta GetFieldMetadata(SyncProfile syncProfile, JToken field) {
            var fieldMetadata = new JiraFieldMeta
            {
                Name = (string)field["name"],
                Type = (string)field["schema"]["type"],
                ArrayItemsType = field["schema"]["items"] != null ? (string)field["schema"]["items"] : null,
                CustomFieldName = field["schema"]["custom"] != null ? (string)field["schema"]["custom"] : null,

            };

            // Every user-type field shares the cached assignee metadata, so it does not keep its
            // own name or schema.
            if (fieldMetadata.Type == "user") {
                return GetCachedUserFieldMetadata(syncProfile);
            }

            var fieldType = "array".Equals(fieldMetadata.Type)
                ? fieldMetadata.ArrayItemsType
                : fieldMetadata.Type;

            if ("group".Equals(fieldType)) {
                fieldMetadata.HasCompoundValue = true;
                fieldMetadata.CompoundValueAttributeName = "name";
            }
            else if ("project".Equals(fieldType))
            {
                fieldMetadata.HasCompoundValue = true;
                fieldMetadata.CompoundValueAttributeName = "key";
            }
            else
            {
                var compoundValue = false;
                string compoundValueAttributeName;
                // A null result means create-meta listed no allowed values; the compound flags
                // then stay unset.
                fieldMetadata.AllowedValues = GetFieldAllowedValues(field, out compoundValue,out compoundValueAttributeName);
                if (fieldMetadata.AllowedValues != null) {
                    fieldMetadata.HasCompoundValue = compoundValue;
                    fieldMetadata.CompoundValueAttributeName = compoundValueAttributeName;
                }
            }

            // Cascading selects become a parent value with a "child" sub-value, and their flat
            // allowed values are dropped.
            if (fieldMetadata.CustomFieldName != null && fieldMetadata.CustomFieldName.Equals("com.atlassian.jira.plugin.system.customfieldtypes:cascadingselect")) {
                fieldMetadata.Type = "cascadingselect";
                fieldMetadata.ArrayItemsType = null;
                fieldMetadata.AllowedValues = null;
                fieldMetadata.HasChildValue = true;
                fieldMetadata.ChildValueAttributeName = "child";
            }

            // Sprint fields take their allowed values from the sprints service: each sprint id as
            // an invariant string, labelled with the sprint and board names.
            if (fieldMetadata.IsSprintField)
            {
                var gHsprints = JiraSprintsService.GetAllGhSprints(syncProfile);
                var allowedValues = gHsprints.Select(sprint => new ValueWithLabel(sprint.Id.ToString(CultureInfo.InvariantCulture), sprint.Name, sprint.BoardName));
                fieldMetadata.AllowedValues = allowedValues.ToList();
            }

            return fieldMetadata;
        }

        /// <summary>
        /// Reads allowedValues as plain values or objects carrying "value" or "name". For
        /// [{"value":"A"},{"value":"B"},{"value":"A"}] it returns A and B, compound through
        /// "value". A missing node returns null and an empty array returns an empty list.
        /// </summary>
        private static List<ValueWithLabel> GetFieldAllowedValues(JToken field, out bool isCompoundValue, out string compoundValueAttributeName) {
            isCompoundValue = false;
            compoundValueAttributeName = "";
            var allowedValuesNode = field["allowedValues"];
            if (allowedValuesNode == null) {
                return null;
            }

            // Some fields wrap their options in an extra array; only that first inner array is
            // read.
            if (allowedValuesNode.HasValues && allowedValuesNode.First() is JArray) {
                allowedValuesNode = allowedValuesNode.First();
            }

            var allowedValues = new List<ValueWithLabel>();
            var foundCompoundValue = false;
            var compoundValueAttribute = "value";
            foreach (var allowed in allowedValuesNode) {
                string value = null;
                if (allowed is JValue) {
                    value = allowed.Value<string>();
                    // The compound flag tracks the last entry that set it, so a list mixing
                    // objects and plain values is classified by its final entry.
                    foundCompoundValue = false;
                }
                else if (allowed is JObject) {
                    if (allowed["value"] != null) {
                        value = allowed["value"].Value<string>();
                        compoundValueAttribute = "value";
                        foundCompoundValue = true;
                    }
                    else if (allowed["name"] != null) {
                        value = allowed["name"].Value<string>();
                        compoundValueAttribute = "name";
                        foundCompoundValue = true;
                    }
                }

                // Repeated values are added once, in the order first seen.
                if (value != null && !allowedValues.Contains(value)) {
                    allowedValues.Add(value);
                }
            }

            isCompoundValue = foundCompoundValue;
            // The attribute name stays "" unless the final classification is compound.
            if (isCompoundValue) {
                compoundValueAttributeName = compoundValueAttribute;
            }

            return allowedValues;
        }

        /// <summary>
        /// Same five-minute rule as the field cache, keyed by profile Guid.
        /// </summary>
        private JiraFieldMeta GetCachedUserFieldMetadata(SyncProfile syncProfile)
        {
            Guid profileGuid = syncProfile.Guid;
            if (!_jiraUserFieldMetadataCache.ContainsKey(profileGuid) || _jiraUserFieldMetadataCache[profileGuid].ShouldBeRecached(MAX_FIELDSMETADATA_CACHE_AGE_IN_SECONDS))
            {
                Log.Debug("Fetching new UserFieldMetadata");
                JiraFieldMeta jiraFieldMeta = GetUserFieldMetadata(syncProfile);

                _jiraUserFieldMetadataCache[profileGuid] = new CachedObject<JiraFieldMeta>(jiraFieldMeta);
            }

            // The clone shares the cached AllowedValues object and leaves
            // AllowedDefaultValuesWithLabels unset, so the default-option methods build a new list
            // for each copy.
            return ShallowClone(_jiraUserFieldMetadataCache[profileGuid].Value);
        }

        private static JiraFieldMeta ShallowClone(JiraFieldMeta toClone)
        {
            return new JiraFieldMeta
                       {
                           Name = toClone.Name,
                           Type = toClone.Type,
                           AllowedValues = toClone.AllowedValues,
                           HasCompoundValue = toClone.HasCompoundValue,
                           CompoundValueAttributeName = toClone.CompoundValueAttributeName
                       };
        }

        /// <summary>
        /// Jira Cloud identifies users by accountId, server Jira by name, so OnDemandJira picks
        /// which attribute is sent.
        /// </summary>
        private static JiraFieldMeta GetUserFieldMetadata(SyncProfile syncProfile)
        {
            return new JiraFieldMeta
            {
                Name = "assignee",
                Type = "user",
                AllowedValues = new JiraAssignableUsers(syncProfile),
                HasCompoundValue = true,
                CompoundValueAttributeName = syncProfile.OnDemandJira ? "accountId" : "name"
            };
        }

        /// <summary>
        /// Time-tracking pseudo field whose value is written into the "originalEstimateSeconds"
        /// part of the compound timetracking value.
        /// </summary>
        private static JiraFieldMeta GetTimeTrackingEstimatedFieldMeta(string name)
        {
            return new JiraFieldMeta()
                   {
                       Name = name,
                       Type = "number",
                       HasCompoundValue = true,
                       CompoundValueAttributeName = "originalEstimateSeconds",
                       IsTimeTracking = true
                   };
        }

        /// <summary>
        /// Same as the estimated field but targets "remainingEstimateSeconds".
        /// </summary>
        private static JiraFieldMeta GetTimeTrackingRemainingFieldMeta(string name)
        {
            return new JiraFieldMeta()
                   {
                       Name = name,
                       Type = "number",
                       HasCompoundValue = true,
                       CompoundValueAttributeName = "remainingEstimateSeconds",
                       IsTimeTracking = true
                   };
        }

        /// <summary>
        /// Same as the estimated field but targets "timeSpentSeconds".
        /// </summary>
        private static JiraFieldMeta GetTimeTrackingLoggedFieldMeta(string name)
        {
            return new JiraFieldMeta() {
                                           Name = name,
                                           Type = "number",
                                           HasCompoundValue = true,
                                           CompoundValueAttributeName = "timeSpentSeconds",
                                           IsTimeTracking = true
                                       };
        }

        #endregion

        #region JIRA HTTP REST API stuff

        /// <summary>
        /// Sends the JQL in a POST body with startAt and maxResults, expecting 200 OK.
        /// </summary>
        private JContainer Query(int from, int count, DateTime newerThan, DateTime olderThan, SyncProfile syncProfile) {
            var jql = (string)new JqlQuery(syncProfile,newerThan,olderThan);
            var data = new { jql, startAt = from, maxResults = count };
            var url = syncProfile.JiraUrl + Api + "search?_=" + DateTime.Now.Ticks;
            Log.Debug("Sending query: " + jql);
            return JsonService.PostJson(url, syncProfile.JiraUser, syncProfile.JiraPassword, data, HttpStatusCode.OK);
        }

        /// <summary>
        /// Checking if we can add fields to customFields dictionary. It depends on:
        /// - for full list, i.e. when filter is empty:
        ///      - checking field's name must be not null
        /// - for filtered list, i.e. with filter specified:
        ///      - checking field's name must be not null,
        ///      - the field id must start with filter,
        ///      - and schema's custom field type must be text field or text area (other types are yet not supported)
        /// </summary>
        /// <param name="filter">null or filtering string</param>
        /// <param name="issueType">issue type data</param>
        /// <param name="customFields">dictionary to add fields to</param>
        private void MaybeAddFieldsForIssueType(string filter, JToken issueType, Dictionary<string, string> customFields) {
            if (issueType == null) {
                return;
            }

            var fields = issueType["fields"];
            foreach (var field in fields) {
                // we ask for two fields key and value pair <key> : { <value> }
                // here we want a name of the <key>
                var fieldName = ((JProperty)field).Name;
                // and here we want a name of the <value>
                var name = fields[fieldName]["name"];

                // Non-custom fields have no schema "custom" entry, so this yields null and they
                // fail the text-field check below.
                var schemaCustomType = fields[fieldName]["schema"]["custom"].NullableToString();

                var isNameSet = name != null;
                // Prefix match: filter "customfield_1" matches both "customfield_1" and
                // "customfield_12".
                var isFilterSet = !string.IsNullOrEmpty(filter) && fieldName.StartsWith(filter);
                var isSchemaCustomTypeSupported = ("com.atlassian.jira.plugin.system.customfieldtypes:textfield" == schemaCustomType || "com.atlassian.jira.plugin.system.customfieldtypes:textarea" == schemaCustomType);

                var addFieldIfPresentFilterSpecified = isNameSet && isFilterSet && isSchemaCustomTypeSupported;
                var addAllFields = isNameSet && string.IsNullOrEmpty(filter);

                if (addFieldIfPresentFilterSpecified || addAllFields) {
                    var val = (string)name;
                    customFields[fieldName] = val;
                }
            }
        }

        #endregion

        #region JIRA issue update model
        /// <summary>
        /// Builds the payload for a new issue: project, issue type (standard or subtask), parent
        /// when it is a subtask, mapped field values, and last the TFS id field. Also returns TFS
        /// time spent for the first worklog.
        /// </summary>
        private JiraIssueTransitionerService.IssueUpdateData PrepareJiraIssueModelForNewIssue(IItem wi, bool noSubtaskSync, out List<Tuple<string, int>> createdSubs, out double tfsTimeSpent, SynchronizationContext context, CancellationToken cancellationToken)
        {
            createdSubs = null;
            tfsTimeSpent = 0;

            var fieldsMeta = GetCachedFieldsMetadata(context.SyncProfile);
            var data = new JiraIssueTransitionerService.IssueUpdateData();
            data.fields["project"] = JObject.FromObject(new { key = context.SyncProfile.JiraProject });

            // Waits synchronously for the parent lookup; with noSubtaskSync the parent is still
            // looked up but ignored.
            var parentWi = SubtasksSynchronizer.GetParentIfMappedAsSubtask(wi, context, cancellationToken).SynchronouslyGetResult();
            var isSubTask = !noSubtaskSync && parentWi != null;

            var issueTypeCaster = new TfsIssueTypeCaster(fieldsMeta, TfsService);
            JToken issueType = issueTypeCaster.FromTFS(wi, isSubTask, context);
            data.fields["issuetype"] = issueType;
            if (isSubTask) {
                //make sure parent exists in JIRA
                EnsureParentExists(ref createdSubs, parentWi, data, context, cancellationToken);
            }
            var allInOneValueCaster = new AllInOneValueCaster(GetFieldMappingWithMeta(context.SyncProfile), fieldsMeta, TfsService);
            // The mapped values depend on the chosen issue type's name, so the issue type must be
            // set first.
            var @params = allInOneValueCaster.FromTFS(wi, (string)issueType["name"], out tfsTimeSpent, context);
            data.AddRange(@params);

            var idValueCaster = new TfsIdValueCaster();
            // Written after the mapped fields, so this assignment is the value left under the TFS
            // id key.
            data.fields[context.SyncProfile.JiraTfsCustomFieldId] = idValueCaster.FromTFS(wi);

            return data;
        }


        /// <summary>
        /// A parent with no Jira key is synchronized first, which can create it along with other
        /// issues and replaces createdSubs; an already linked parent is just fetched. Its key goes
        /// into the new issue's "parent" field.
        /// </summary>
        private void EnsureParentExists(ref List<Tuple<string, int>> createdSubs, IItem parentWi, JiraIssueTransitionerService.IssueUpdateData data, SynchronizationContext context, CancellationToken cancellationToken) {
            Log.Debug("Creating or retrieving parent for new subtask issue.");
            var key = tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(parentWi, context.SyncProfile);
            var creatingNew = key.IsNone;
            var parent = creatingNew
                ? SynchronizationService.SynchronizeWorkItem(parentWi.Id.ToString(CultureInfo.InvariantCulture), context, out createdSubs, cancellationToken)
                : GetIssue(key.ValueUnsafe(), context.SyncProfile);
            data.fields["parent"] = JObject.FromObject(new { key = (string)parent["key"] });
            Log.Debug("Parent for new subtask issue " + (creatingNew ? "created" : "retrieved") + " with id: " + (string)parent["key"]);
        }

        /// <summary>
        /// Returns only fields that differ from the issue, plus the TFS id field, or null when
        /// nothing differs. tfsTimeSpent is filled in either case.
        /// </summary>
        private JiraIssueTransitionerService.IssueUpdateData PrepareJiraIssueModelForIssueUpdate(FieldMappingWithMeta fieldMappingWithMeta, Dictionary<string, JiraFieldMeta> fieldsMeta, JToken issue, IItem wi, SynchronizationContext context, out double tfsTimeSpent) {
            tfsTimeSpent = 0;

            var allInOneValueCaster = new AllInOneValueCaster(fieldMappingWithMeta, fieldsMeta, TfsService);
            var @params = allInOneValueCaster.FromTFSforUpdate(wi, out tfsTimeSpent, issue, context);

            if (@params.fields.Count > 0) {
                Log.Debug("JIRA issue " + (string)issue["key"] + " fields to update from TFS work item #" + wi.Id + ":");
                foreach(var field in @params.fields) {
                    Log.Debug("\t" + field.Key + ": " + PrintableFieldValue(field.Value));
                }

                var idValueCaster = new TfsIdValueCaster();
                @params.fields[context.SyncProfile.JiraTfsCustomFieldId] = idValueCaster.FromTFS(wi);

                return @params;
            }

            return null;
        }

        private static string PrintableFieldValue(object value) {
            if (value == null) {
                return "***null***";
            }

            return value.ToString();
        }

        #endregion

        #region Statuses

        /// <summary>
        /// Lists each Jira status as its numeric id paired with its name.
        /// </summary>
        public static List<KeyValuePair<int, string>> GetStatuses(string url, string user, string password) {
            var stats = JsonService.GetJson(url + Api + "status?_=" + DateTime.Now.Ticks, user, password);
            return stats.Select(status => new KeyValuePair<int, string>((int) status["id"], (string) status["name"])).ToList();
        }

        #endregion

        #region Field updates

        /// <summary>
        /// Sends a partial PUT; Jira changes only the fields in the payload and must answer 204 No
        /// Content.
        /// </summary>
        public static void UpdateIssue(string url, string user, string password, string key, JiraIssueTransitionerService.IssueUpdateData data) {
            JsonService.PutJson(url + Api + "issue/" + key + "?_=" + DateTime.Now.Ticks, user, password, data, HttpStatusCode.NoContent);
        }

        private static void UpdateIssueLoggedTime(string url, string user, string password, string key, int timeSpentInMinutes, bool calculateNewEstimate)
        {
            // "auto" lets Jira lower the remaining estimate by the logged time; "leave" keeps it
            // as is.
            var adjustEstimate = calculateNewEstimate ? "auto" : "leave";
            // Minutes are sent in Jira duration notation, so 30 becomes "30m".
            var timeSpentData = new { timeSpent = timeSpentInMinutes + "m", comment = "Synchronized by TFS4JIRA" };

            // Accepts both 204 and 201 from the worklog endpoint.
            JsonService.PostJson(url + Api + "issue/" + key + "/worklog?adjustEstimate=" + adjustEstimate + "&_=" + DateTime.Now.Ticks, user, password, timeSpentData,
                new List<HttpStatusCode> { HttpStatusCode.NoContent, HttpStatusCode.Created });
        }

        #endregion

        #region Issue delete

        private static void DeleteIssue(string url, string user, string password, string key) {
            // deleteSubtasks=true removes the issue's subtasks along with it.
            JsonService.DeleteJson(url + Api + "issue/" + key + "?deleteSubtasks=true&_=" + DateTime.Now.Ticks, user, password, null, HttpStatusCode.NoContent);
        }

        #endregion

        #region Time localization

        /// <summary>
        /// Converts a time from this machine's zone into the time zone of the profile's Jira user,
        /// costing two GETs per call. Any failure, including a user without a time zone, is logged
        /// and the input time is returned unchanged.
        /// </summary>
        private DateTime AdjustTime(DateTime time, SynchronizationContext context) {
            var result = time;
            try {
                var serverInfoBody = JsonService.GetString(context.SyncProfile.JiraUrl + "/rest/api/latest/serverInfo", context.SyncProfile.JiraUser, context.SyncProfile.JiraPassword);
                var userBody = JsonService.GetString(context.SyncProfile.JiraUrl + "/rest/api/latest/myself", context.SyncProfile.JiraUser, context.SyncProfile.JiraPassword);
                var serverInfo = JiraServerInfo.FromJson(serverInfoBody);
                var jiraUserInfo = JiraUserInfoFactory.FromJsonString(userBody);

                var tzdb = DateTimeZoneProviders.Tzdb;
                var sys = tzdb.GetSystemDefault();
                var serverTimeZoneOffset = serverInfo.ServerTime.Subtract(DateTimeOffset.Now);

                // The conversion needs the user's time zone, so its absence is raised and then
                // absorbed by the catch below.
                if (jiraUserInfo.TimeZone.IsNone) {
                    throw new SynchronizationException($"Cannot get time zone from Jira user profile used in '{context.SyncProfile.Name}' synchronization profile");
                }
                result = CalculateLocalTimeInTimezone(sys, time, jiraUserInfo.TimeZone.ValueUnsafe());

            }
            catch (Exception e) {
                Log.Warn($"Adjusting time '{time}' failed for result '{result}', error message: {e.Message}", e);
            }

            return result;
        }

        /// <summary>
        /// Reads the DateTime's clock value as local time in the system zone and re-expresses the
        /// same instant in the destination zone. With the system at UTC+1 and the destination at
        /// UTC-5, 10:00 becomes 04:00. AtStrictly throws for local times skipped or repeated by a
        /// daylight-saving change.
        /// </summary>
        public static DateTime CalculateLocalTimeInTimezone(DateTimeZone systemTimeZone, DateTime systemTime, DateTimeZone destinationTimeZone) {
            var localDateTime = LocalDateTime.FromDateTime(systemTime);
            var systemDateTimeZoned = systemTimeZone.AtStrictly(localDateTime);
            return systemDateTimeZoned.WithZone(destinationTimeZone).LocalDateTime.ToDateTimeUnspecified();
        }

        /// <summary>
        /// Wraps AdjustTime and logs the cutoff before and after conversion at debug level.
        /// </summary>
        private DateTime AdjustCutoffTime(DateTime time, SynchronizationContext context) {
            var adjustTime = AdjustTime(time, context);
            Log.Debug("Original query cutoff time: " + time);
            Log.Debug("Query cutoff time after adding time difference: " + adjustTime);
            return adjustTime;
        }

        #endregion
    }
}
