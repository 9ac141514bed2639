/*
 * Reads and creates TFS work items over SOAP. Each WorkItem is wrapped in a TfsSoapItem. Queries
 * run synchronously on the given WorkItemStore and are wrapped in completed tasks. New items are
 * created from a work item type of the named project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs.Soap.Models;
using synchronizer.Connectors.Tfs.Sources;
using synchronizer.Domain;

namespace synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapItemsSource : TfsItemsSource
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapItemsSource));

        private readonly SynchronizationProfile synchronizationProfile;
        private readonly WorkItemStore workItemStore;

        /// <summary>
        /// Both null checks run after the base constructor, which has already received the profile.
        /// </summary>
        public TfsSoapItemsSource(SynchronizationProfile synchronizationProfile, WorkItemStore workItemStore, string projectName)
            : base(synchronizationProfile, projectName)
        {
            if (synchronizationProfile == null)
            {
                throw new ArgumentNullException("synchronizationProfile");
            }

            if (workItemStore == null)
            {
                throw new ArgumentNullException("workItemStore");
            }

            this.synchronizationProfile = synchronizationProfile;
            this.workItemStore = workItemStore;
        }

        public override Task<IItem> GetItem(int itemId, CancellationToken cancellationToken)
        {
            // Wraps whatever GetWorkItem returns, and the id is not checked first.
            return Task.FromResult((IItem)new TfsSoapItem(this.workItemStore.GetWorkItem(itemId)));
        }

        public override Task<IEnumerable<IItem>> GetItemsByQuery(string wiql, CancellationToken cancellationToken, int? pageSize = null)
        {
            Log.Debug($"Sending query: {wiql}");
            var query = new Query(this.workItemStore, wiql);
            // BeginQuery followed at once by EndQuery blocks until the query has finished, so the
            // call is effectively synchronous.
            var asyncQuery = query.BeginQuery();
            var workItemCollection = query.EndQuery(asyncQuery);
            if (pageSize != null)
            {
                // Applied to the collection before any enumeration, so it governs how many items
                // are fetched per page as the results are read.
                workItemCollection.PageSize = (int)pageSize;
            }
            return Task.FromResult(CreateIItemsEnumerable(workItemCollection));
        }

        public override Task<IItem> CreateWorkItem(string typeName, IProject project, CancellationToken cancellationToken)
        {
            var tfsProject = this.workItemStore.Projects[project.Name];
            // With the default-type flag set, the type is looked up by typeName. Otherwise the
            // project's first work item type is used and typeName is ignored. For example, with
            // the flag unset, a request for "Bug" gets whichever type is at index 0.
            return Task.FromResult((IItem)new TfsSoapItem(this.synchronizationProfile.HasDefaultTfsWorkItemTypeField ?
                                                                          tfsProject.WorkItemTypes[typeName] :
                                                                          tfsProject.WorkItemTypes[0]));
        }

        private static IEnumerable<IItem> CreateIItemsEnumerable(WorkItemCollection workItemCollection)
        {
            // Lazy: work items are wrapped only as the sequence is enumerated, and entries that
            // are not WorkItem are skipped.
            return workItemCollection.OfType<WorkItem>().Select(wi => new TfsSoapItem(wi));
        }
    }
}
