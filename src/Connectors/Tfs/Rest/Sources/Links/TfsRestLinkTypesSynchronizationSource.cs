/*
 * Reads link type information for synchronization through the work item tracking client given at
 * construction. Each method fetches every relation type from the server on each call and blocks
 * until the request finishes. The list is then passed to a base class search.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Sources.Links;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;

namespace synchronizer.Connectors.Tfs.Rest.Sources.Links
{
    public class TfsRestLinkTypesSynchronizationSource : TfsRestLinkTypesSource, ITfsLinkTypesSynchronizationSource
    {
        private readonly WorkItemTrackingHttpClient workItemHttpClient;

        public TfsRestLinkTypesSynchronizationSource(WorkItemTrackingHttpClient workItemHttpClient)
        {
            if (workItemHttpClient == null)
            {
                throw new ArgumentNullException(nameof(workItemHttpClient));
            }

            this.workItemHttpClient = workItemHttpClient;
        }

        public override IEnumerable<ITfsWorkItemLinkType> GetLinkTypesForSubtasks(CancellationToken cancellationToken)
        {
            var workItemRelationTypes = workItemHttpClient.GetRelationTypesAsync(null, cancellationToken)
                                                      .ConfigureAwait(false)
                                                          .GetAwaiter()
                                                      .GetResult();
            return SearchLinkTypesForSubtasks(workItemRelationTypes);
        }

        /// <summary>
        /// This lookup covers every work item link type, including ones the labelled search would
        /// drop for lacking a valid end pair.
        /// </summary>
        public bool DoesLinkTypeHasNetworkTopology(string referenceName, CancellationToken cancellationToken)
        {
            var workItemRelationTypes = workItemHttpClient.GetRelationTypesAsync(null, cancellationToken)
                                                      .ConfigureAwait(false).GetAwaiter().GetResult();
            var linkTypes = SearchForWorkItemLinkTypes(workItemRelationTypes);
            // The reference name is matched without regard to case. A found type reports its
            // HasNetworkTopology flag, and a missing one throws ArgumentException naming the
            // reference name.
            var linkType = linkTypes.Find(relationType => relationType.ReferenceName.Equals(referenceName, StringComparison.OrdinalIgnoreCase));
            return linkType.Match(types => types.HasNetworkTopology,
                                  () => throw new ArgumentException($"{referenceName} was not found among work item links type."));
        }
    }
}
