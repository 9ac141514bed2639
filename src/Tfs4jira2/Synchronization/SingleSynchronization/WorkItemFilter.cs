/*
 * Applies the profile's filter service to one TFS work item at a time and keeps the item when it
 * survives the filter.
 */
using System.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    internal class WorkItemFilter
    {
        private readonly IFilterService filterService;
        private readonly SyncProfile syncProfile;

        public WorkItemFilter(IFilterService filterService, SyncProfile syncProfile)
        {
            this.filterService = filterService;
            this.syncProfile = syncProfile;
        }

        public bool NotInFilter(IItem wi)
        {
            try
            {
                // The single item is wrapped in a list because the service filters lists. An empty
                // result means the item was filtered out.
                var filteredWorkItems = filterService.FilterWorkItems(syncProfile, new[] { wi }.ToList());
                return filteredWorkItems.Any();
            }
            catch (SynchronizationException ex)
            {
                // Filter errors are rethrown tied to the work item, so the failure is attributed
                // to that item.
                throw new WorkItemSynchronizationException(wi, ex);
            }
        }
    }
}
