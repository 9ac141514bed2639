/*
 * Loads and holds every revision of one work item. Fetch pages through GetRevisionsAsync, using
 * the number of revisions collected so far as the skip value. Only after the last page does it
 * wrap each WorkItem in a TfsRestRevision. Enumeration then yields those revisions in the order
 * the server returned them.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace synchronizer.Connectors.Tfs.Rest.Models
{
    /// <summary>
    /// Full revision history of one work item, filled by one Fetch. Enumerating before Fetch
    /// throws rather than yielding nothing.
    /// </summary>
    public class TfsRestRevisionCollection : IFetchableRevisionCollection
    {
        private readonly int workItemId;
        private readonly SafeVssConnection safeVssConnection;
        /// <summary>
        /// Stays null until a Fetch finishes, which is what both enumerators test.
        /// </summary>
        private List<TfsRestRevision> revisions;

        public TfsRestRevisionCollection(int workItemId, SafeVssConnection safeVssConnection)
        {
            if (safeVssConnection == null)
            {
                throw new ArgumentNullException(nameof(safeVssConnection));
            }

            this.workItemId = workItemId;
            this.safeVssConnection = safeVssConnection;
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            if (revisions == null)
            {
                throw new FetchWasNotInvokedException(nameof(TfsRestRevisionCollection));
            }

            return GetEnumerator();
        }

        public IEnumerator<IRevision> GetEnumerator()
        {
            if (revisions == null)
            {
                throw new FetchWasNotInvokedException(nameof(TfsRestRevisionCollection));
            }

            return revisions.Cast<IRevision>().GetEnumerator();
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            // With null top the server picks the page size, so pages are read until an empty one.
            List<WorkItem> result = new List<WorkItem>();
            while (true)
            {
                // Example: a first page of 200 revisions makes the next request skip 200, and a
                // page of 0 stops the loop. A new client is requested on each pass.
                List<WorkItem> page = await safeVssConnection
                    .GetClient<WorkItemTrackingHttpClient>()
                    .GetRevisionsAsync(workItemId, default(int?), result.Count, default(WorkItemExpand?), null, cancellationToken)
                    .ConfigureAwait(false);
                // A null page is handled like an empty one and ends the loop.
                if (page == null || page.Count == 0)
                {
                    break;
                }

                result.AddRange(page);
            }
            // Assigned only after all pages are read, so a Fetch that throws leaves the earlier
            // list, or null, in place. A revision without Id or Fields makes TfsRestRevision throw
            // ArgumentNullException, which aborts the whole Fetch.
            revisions = result
                .Select(workItem => new TfsRestRevision(workItem.Id, workItem.Fields))
                .ToList();
        }
    }
}
