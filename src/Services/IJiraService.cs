/*
 * Declares the Jira-side operations of the synchronizer: creating, reading, updating, unlinking
 * and deleting issues from work items, keeping comment mappings, reading field metadata and
 * projects, paging issue searches and checking licenses. Most members take a SyncProfile or a
 * SynchronizationContext to pick the Jira connection and mapping settings. The connection test and
 * project listing take a URL and credentials directly instead. It extends IConfigured and exposes
 * a settable JiraSprintsService.
 */
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Tfs4jira2.Synchronization;
using System;
using System.Collections.Generic;
using System.Threading;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    public interface IJiraService : IConfigured
    {
        /// <summary>
        /// Returns a string, while CreateIssue below returns the raw JContainer; both hand back
        /// created subtask pairs through an out list of string and int tuples.
        /// </summary>
        string CreateJiraIssueFromTfs(IItem workItem, bool noSubtaskSync,
          out List<Tuple<string, int>> createdSubPairs, SynchronizationContext context, CancellationToken cancellationToken);

        JContainer CreateIssue(IItem workItem, bool noSubtaskSync, out List<Tuple<string, int>> createdSubs, SynchronizationContext context, CancellationToken cancellationToken);

        JToken GetIssue(string issueKey, SyncProfile syncProfile);

        JToken GetIssueForProfile(string issueKey, SyncProfile profile);

        void UpdateIssue(IItem workItem, SynchronizationContext context);

        void UpdateIssueCustomField(string issueKey, string workItemId, SyncProfile profile);

        void UnlinkIssue(string issueKey, SyncProfile syncProfile);

        void DeleteIssue(string issueKey, SyncProfile syncProfile);

        int AddComment(string issueKey, string commentHtml, string suffix, SyncProfile syncProfile);

        void TestConnection(string url, string user, string password);

        /// <summary>
        /// A null result is possible, so callers must check HasValue before reading the pair.
        /// </summary>
        KeyValuePair<string, string>? GetProject(SyncProfile syncProfile, string jiraProject);

        JContainer GetProjects(string url, string user, string password);

        void ClearFieldsMetadataCache(SyncProfile syncProfile);

        /// <summary>
        /// The dictionary type here matches what ISynchronizationContextFactory.Create takes as
        /// cached Jira field metadata.
        /// </summary>
        Dictionary<string, JiraFieldMeta> GetCachedFieldsMetadata(SyncProfile syncProfile);

        Dictionary<string, JiraFieldMeta> GetFieldsMetadata(SyncProfile syncProfile);

        /// <summary>
        /// Returns <see cref="JiraFieldMeta"/> for given <see cref="FieldMapping" />.
        /// </summary>
        /// <param name="syncProfile"></param>
        /// <param name="mapping"></param>
        /// <returns></returns>
        JiraFieldMeta GetFieldMetadata(SyncProfile syncProfile, FieldMapping mapping);

        JToken GetServerInfo(SyncProfile profile);

        /// <summary>
        /// One overload takes a raw URL, project and credentials and needs no profile; the other
        /// reads them from a SyncProfile.
        /// </summary>
        List<KeyValuePair<string, string>> GetFieldsWithKeyLike(string filter, string url, string project, string user, string password);
        List<KeyValuePair<string, string>> GetFieldsWithKeyLike(SyncProfile syncProfile, string filter);

        KeyValuePair<string, string>? GetCustomField(SyncProfile syncProfile, string jiraTfsCustomFieldId);

        /// <summary>
        /// Comment mappings are int pairs stored per issue key and profile, and are read, saved and
        /// deleted by these three members.
        /// </summary>
        List<KeyValuePair<int, int>> GetCommentMappingFor(string issueKey, SyncProfile syncProfile);

        void SaveCommentMappingFor(string issueKey, IEnumerable<KeyValuePair<int, int>> mappings, SyncProfile syncProfile);

        void DeleteCommentMappingFor(string issueKey, SyncProfile syncProfile);

        /// <summary>
        /// Searches for specific issues
        /// </summary>
        /// <param name="newerThan"></param>
        /// <param name="olderThan"></param>
        /// <param name="context"></param>
        /// <returns></returns>
        IEnumerable<string> GetAllIssuesToSyncKeys(DateTime newerThan, DateTime olderThan, SynchronizationContext context);

        IEnumerable<JToken> GetAllIssuesToSync(DateTime newerThan, SynchronizationContext context);

        IEnumerable<JToken> GetAllIssuesToSync(DateTime newerThan, DateTime olderThan, SynchronizationContext context);

        /// <summary>
        /// Paged search where startAt and maxResults choose a page and total comes back through
        /// out; with maxResults 50 and total 120, pages start at 0, 50 and 100.
        /// </summary>
        List<JToken> GetIssuesToSync(DateTime newerThen, DateTime olderThan, int startAt, int maxResults, SynchronizationContext context, out int total);

        string GetTfsWorkItemIdFromIssue(JToken issue, SyncProfile syncProfile);

        License CheckLicenseForBtfJira(string jiraUrl, string jiraUser, string jiraPassword);

        License CheckLicenseForOnDemandJira(string jiraUrl);

        JiraSprintsService JiraSprintsService { get; set; }
    }
}
