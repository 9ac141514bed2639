/*
 * Reads and creates TFS work items through one shared REST connection, turning each into an IItem
 * by way of fetchable items from IFetchableFactory. A single lookup, a WIQL query and a creation
 * all call Fetch on each fetchable item before returning it, so callers receive items whose data
 * is already loaded. The connection is handed in and used for every request; this class never
 * disposes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using synchronizer.Connectors.Tfs.Sources;
using synchronizer.Domain;


namespace synchronizer.Connectors.Tfs.Rest.Sources
{
    public class TfsRestItemsSource : TfsItemsSource
    {
        private readonly IFetchableFactory fetchableFactory;
        private readonly SafeVssConnection safeVssConnection;

        /// <summary>
        /// The base constructor runs before these null checks, so it receives the profile and
        /// project name even when an argument is null.
        /// </summary>
        public TfsRestItemsSource(SynchronizationProfile synchronizationProfile, IFetchableFactory fetchableFactory, SafeVssConnection safeVssConnection, string projectName) 
            : base(synchronizationProfile, projectName)
        {
            if (synchronizationProfile == null) {
                throw new ArgumentNullException(nameof(synchronizationProfile));
            }

            if (fetchableFactory == null) {
                throw new ArgumentNullException(nameof(fetchableFactory));
            }

            if (safeVssConnection == null) {
                throw new ArgumentNullException(nameof(safeVssConnection));
            }

            this.fetchableFactory = fetchableFactory;
            this.safeVssConnection = safeVssConnection;
        }

        /// <summary>
        /// The returned item is the fetchable object itself, after Fetch has completed.
        /// </summary>
        public override async Task<IItem> GetItem(int itemId, CancellationToken cancellationToken)
        {
            var tfsRestItem = fetchableFactory.CreateFetchableItem(itemId, safeVssConnection);

            await tfsRestItem.Fetch(cancellationToken).ConfigureAwait(false);

            return tfsRestItem;
        }

        /// <summary>
        /// The query returns only work item references, and each one is then fetched on its own,
        /// one after another. A result of n items therefore costs one query plus n fetch requests,
        /// kept in the order the query returned them.
        /// </summary>
        public override async Task<IEnumerable<IItem>> GetItemsByQuery(string wiqlQuery, CancellationToken cancellationToken, int? pageSize = null)
        {
            var items = new List<IItem>();

            // Runs the WIQL text against ProjectName; pageSize is passed as the top limit on how
            // many references come back, and null passes no limit.
            var result = await safeVssConnection.GetClient<WorkItemTrackingHttpClient>().QueryByWiqlAsync(
                    new Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models.Wiql()
                    {
                        Query = wiqlQuery
                    },
                    ProjectName,
                    true,
                    pageSize,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);

            foreach(var workItemReference in result.WorkItems)
            {
                var tfsRestItem = fetchableFactory.CreateFetchableItem(workItemReference.Id, safeVssConnection);

                await tfsRestItem.Fetch(cancellationToken).ConfigureAwait(false);

                items.Add(tfsRestItem);
            }

            return items;
        }

        /// <summary>
        /// Creates an unsaved item of the given type in the given project and fetches it so its
        /// fields are filled before use.
        /// </summary>
        public override async Task<IItem> CreateWorkItem(string typeName, IProject project, CancellationToken cancellationToken)
        {
            var tfsRestItem = fetchableFactory.CreateFetchableEmptyItem(typeName, project.Id, safeVssConnection);

            await tfsRestItem.Fetch(cancellationToken).ConfigureAwait(false);

            return tfsRestItem;
        }
    }
}
