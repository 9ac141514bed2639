/*
 * Base for reading TFS work items through WIQL. The public methods build query text from the sync
 * profile or from an id list, pass it to the subclass's GetItemsByQuery, and return the result
 * synchronously. Subclasses supply single item lookup, querying and creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Extensions;
using synchronizer.Tfs4jira2.Exceptions;
using synchronizer.Tfs4jira2.Queries;

namespace synchronizer.Connectors.Tfs.Sources
{
    public abstract class TfsItemsSource : IItemsSource
    {
        /// <summary>
        /// Only the incremental sync query passes this page size; the other queries pass none.
        /// </summary>
        private const int PAGE_SIZE_LIMIT_FOR_SYNC_ITEMS = 50;
        private readonly SyncProfile syncProfile;
        private static readonly TimeSpan ThirtySeconds = TimeSpan.FromSeconds(30);
        protected readonly string ProjectName;

        protected TfsItemsSource(SynchronizationProfile synchronizationProfile, string projectName)
        {
            syncProfile = synchronizationProfile.YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime();
            ProjectName = projectName;
        }

        public abstract Task<IItem> GetItem(int itemId, CancellationToken cancellationToken);

        public IEnumerable<IItem> GetWorkItemsToSync(CancellationToken cancellationToken)
        {
            var syncTime = syncProfile.LastSuccessfulScan;
            // The last scan time is moved back 30 seconds so items changed around that scan are
            // fetched again; a scan at 12:00:30 queries changes since 12:00:00. DateTime.MinValue
            // is kept as is, since subtracting from it would throw ArgumentOutOfRangeException.
            var lastSyncWithSafeMargin = (syncTime == DateTime.MinValue) ? syncTime : syncTime.Subtract(ThirtySeconds);
            var lastSyncDateInUtc = lastSyncWithSafeMargin.ToUniversalTime();
            var queryString = new WiqlQuery(syncProfile, ProjectName, lastSyncDateInUtc);
            return GetItemsByQuery((string) queryString, cancellationToken, PAGE_SIZE_LIMIT_FOR_SYNC_ITEMS).SynchronouslyGetResult();
        }

        public IEnumerable<IItem> GetAllWorkItemIds(CancellationToken cancellationToken)
        {
            // Returns full items, not bare ids, limited to the profile's initial TFS-to-Jira start
            // and finish window.
            var wiql = new WiqlQuery(syncProfile, ProjectName, syncProfile.InitialSyncTfsToJiraStartTime, syncProfile.InitialSyncTfsToJiraFinishTime);
            return GetItemsByQuery((string) wiql, cancellationToken).SynchronouslyGetResult();
        }

        public IEnumerable<IItem> GetWorkItemsForIds(int[] ids, CancellationToken cancellationToken)
        {
            // An empty id array returns at once, so no query with an empty IN list is sent.
            if (ids.Length == 0)
            {
                return Enumerable.Empty<IItem>();
            }
            // Single quotes are doubled for the WIQL string literal; for example, Dev's Board
            // becomes Dev''s Board.
            var escapedProjectName = ProjectName?.Replace("'", "''");
            // The most recently changed items come first.
            var wiqlForIds = $"SELECT [System.Id], [System.Title] FROM WorkItems WHERE [System.TeamProject] = '{escapedProjectName}' AND [System.Id] " +
                             $"IN ({string.Join(",", ids)}) ORDER BY [System.ChangedDate] DESC";
            return GetItemsByQuery(wiqlForIds, cancellationToken).SynchronouslyGetResult();
        }

        public Task<IItem> CreateItem(string typeName, IProject project, CancellationToken cancellationToken)
        {
            return CreateWorkItem(typeName, project, cancellationToken);
        }

        public abstract Task<IEnumerable<IItem>> GetItemsByQuery(string wiql, CancellationToken cancellationToken, int? pageSize = null);
        public abstract Task<IItem> CreateWorkItem(string typeName, IProject project, CancellationToken cancellationToken);
    }
}
