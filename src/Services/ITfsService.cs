using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    /// <summary>
    /// Contract for the work-item server side: creating, updating, unlinking and saving work items,
    /// plus changeset and build queries.
    /// </summary>
    public interface ITfsService : IConfigured
    {
        /// <summary>
        /// Called if new work item needs to be created
        /// </summary>
        /// <param name="issue">NEW_ONLY issue containing all necessary data</param>
        /// <param name="context">Synchronization context</param>
        /// <param name="createdSubPairs">used to store subtasks that needs to be created in TFS -> synchronized, removed when created</param>
        IItem CreateTfsWorkItemFromIssue(JToken issue, SynchronizationContext context, ref List<Tuple<string, int>> createdSubPairs, CancellationToken cancellationToken);

        /// <summary>
        /// Called if work item in TFS need to be updated.
        /// </summary>
        /// <param name="issue">NEW_ONLY issue containing all necessary data</param>
        /// <param name="context">Synchronization context</param>
        /// <param name="createdSubPairs">used to store subtasks that needs to be created in TFS -> synchronized, removed when created</param>
        Task UpdateWorkItem(JToken issue, SynchronizationContext context, List<Tuple<string, int>> createdSubPairs, CancellationToken cancellationToken);

        /// <summary>
        /// Following is the case when Jira issue has been marked as sub task and in existing issue synchronization 
        /// is marked to unlink task from its parent in Tfs.
        /// 
        /// More OnDemandMigration needs to have also removed parent to sub task
        /// </summary>
        /// <param name="workItemId">workItem to unlink</param>
        void UnlinkWorkItem(int workItemId, SynchronizationContext context, CancellationToken cancellationToken);

        /// <summary>
        /// Get custom field from TFS based on the TFS project name
        /// </summary>
        /// <param name="synchronizationProfile"></param>
        /// <param name="tfsJiraCustomFieldName"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        KeyValuePair<string, string>? GetCustomField(SynchronizationProfile synchronizationProfile, string tfsJiraCustomFieldName, CancellationToken cancellationToken);

        /// <summary>
        /// Get the type of work item mapped on given SynchronizationProfile based on syncProfile.BoardMapping
        /// </summary>
        /// <param name="issue">Issue to be used, only fields and key are important</param>
        string GetIssueMappedType(SynchronizationContext context, JToken issue, CancellationToken cancellationToken);

        /// <summary>
        /// Fills update data for one field mapping, using both field metadata and the issue JSON.
        /// </summary>
        IItem GetWorkItemUpdateData(FieldMappingWithMeta fieldMappingWithMeta, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, SynchronizationContext context, CancellationToken cancellationToken);

        /// <summary>
        /// Validates all the mandatory required fields and saves the work item.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="workItem"></param>
        /// <returns></returns>
        bool ValidateAndSaveWorkItem(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);

        /// <summary>
        /// Identifies the server instance behind the profile.
        /// </summary>
        string GetInstanceId(SyncProfile profile);

        int GetLatestChangesetId(TfsRepository repo, string collectionKey);

        string GetTfsBuildServerVersion(TfsRepository repo, string collectionKey);

        /// <summary>
        /// versionFrom and versionTo bound the range of changesets returned.
        /// </summary>
        IEnumerable<ChangesetWrapper> GetChangesetsWithinVersionsRange(TfsRepository repo, string collectionKey, int versionFrom, int versionTo);
    }
}
