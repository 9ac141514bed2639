/*
 * Serves link type lists for views from stored credentials. It opens a new connection on every
 * call and disposes it before returning. Each method loads all relation types and runs one base
 * class search: one for subtask link types, one for the link types offered with their end labels.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Rest.Models.Links;
using synchronizer.Connectors.Tfs.Sources.Links;
using synchronizer.Models.Tfs;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;

namespace synchronizer.Connectors.Tfs.Rest.Sources.Links
{
    public class TfsRestLinkTypesViewSource : TfsRestLinkTypesSource, ITfsLinkTypesViewSource
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly TfsRestConnectionFactory tfsRestConnectionFactory;

        public TfsRestLinkTypesViewSource(TfsCredentials tfsCredentials)
        {
            if (tfsCredentials == null)
            {
                throw new ArgumentNullException(nameof(tfsCredentials));
            }

            this.tfsCredentials = tfsCredentials;
            // One factory per instance is reused for every connection the instance opens.
            tfsRestConnectionFactory = new TfsRestConnectionFactory();
        }

        public override IEnumerable<ITfsWorkItemLinkType> GetLinkTypesForSubtasks(CancellationToken cancellationToken)
        {
            // Each call opens and disposes its own connection, so no connection state is kept
            // between calls.
            using (var safeVssConnection = tfsRestConnectionFactory.Create(tfsCredentials))
            {
                var workItemRelationTypes = safeVssConnection.GetClient<WorkItemTrackingHttpClient>()
                                                             .GetRelationTypesAsync(null, cancellationToken)
                                                         .ConfigureAwait(false)
                                                             .GetAwaiter()
                                                             .GetResult();
                return SearchLinkTypesForSubtasks(workItemRelationTypes);
            }
        }

        public IEnumerable<TfsLinkTypeWithLabels> GetAvailableItemsLinkTypes(CancellationToken cancellationToken)
        {
            using (var safeVssConnection = tfsRestConnectionFactory.Create(tfsCredentials))
            {
                var workItemRelationTypes = safeVssConnection.GetClient<WorkItemTrackingHttpClient>()
                                                             .GetRelationTypesAsync(null, cancellationToken).Result;
                return SearchAvailableItemsLinkTypes(workItemRelationTypes);
            }
        }
    }
}
