/*
 * Links the synchronizer's item links to the relation list of a TFS work item. The constructor
 * builds the work items REST endpoint from the profile's TFS URL. Both methods identify a linked
 * item by that endpoint plus "/" plus the destination id. GetRelationIndex fetches the work item
 * with relations expanded and finds where a matching relation sits. GetTfsWorkItemRelations builds
 * relation objects for newly added links without contacting the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Rest;
using synchronizer.Connectors.Tfs.Rest.Models.Links;
using synchronizer.Domain;

namespace synchronizer.Mapping
{
    public class RelationHelper : IRelationHelper
    {
        private readonly WorkItemTrackingHttpClient workItemHttpClient;
        /// <summary>
        /// Relation URLs returned by the server are compared with this exact form, ignoring case,
        /// so a relation whose URL uses a different form of the host will not match.
        /// </summary>
        private readonly string workItemsEndpointUrl;

        public RelationHelper(WorkItemTrackingHttpClient workItemHttpClient, SynchronizationProfile synchronizationProfile)
        {
            if (workItemHttpClient == null)
            {
                throw new ArgumentNullException("workItemHttpClient");
            }

            if (synchronizationProfile == null)
            {
                throw new ArgumentNullException("synchronizationProfile");
            }

            this.workItemHttpClient = workItemHttpClient;
            workItemsEndpointUrl = $"{TfsRestConnectionFactory.GetTfsDefaultCollectionUri(synchronizationProfile.TfsUrl)}/_apis/wit/workItems";
        }

        /// <summary>
        /// Returns the position in workItem.Relations of the first relation that points to the
        /// destination item and whose link type, as derived by RelationFactory from Rel, matches
        /// link.LinkType ignoring case. Returns null when there is none.
        /// </summary>
        public async Task<int?> GetRelationIndex(int itemId, IItemsLink link, CancellationToken cancellationToken)
        {
            var relationFactory = new RelationFactory();
            var workItem = await workItemHttpClient.GetWorkItemAsync(itemId, expand: Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models.WorkItemExpand.Relations, cancellationToken: cancellationToken).ConfigureAwait(false);
            var linkItemUrl = $"{workItemsEndpointUrl}/{link.DestinationItemId}";

            // Each relation is paired with its factory view so the original object can be found
            // again with IndexOf. Casting to int? makes FirstOrDefault give null rather than 0
            // when nothing matches, keeping "no relation" distinct from index 0.
            return workItem.Relations
                .Where(relation => relation.Url.Equals(linkItemUrl, StringComparison.OrdinalIgnoreCase))
                .Select(relation =>
                    new KeyValuePair<Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models.WorkItemRelation, TfsWorkItemRelation>(
                    relation,
                    relationFactory.CreateTfsWorkItemRelation(relation.Url, relation.Rel)))
                .Where(pair => pair.Value.LinkType.Equals(link.LinkType, StringComparison.OrdinalIgnoreCase))
                .Select(pair => workItem.Relations.IndexOf(pair.Key))
                .Where(index => index >= 0)
                .Select(index => (int?)index)
                .FirstOrDefault();
        }

        /// <summary>
        /// Only AddedItemLinks are turned into relations. The Select is deferred, so the factory
        /// runs again each time the result is enumerated.
        /// </summary>
        public IEnumerable<TfsWorkItemRelation> GetTfsWorkItemRelations(IItem item)
        {
            IRelationFactory relationFactory = new RelationFactory();
            var relations = item.ItemsLinkCollection.AddedItemLinks.Select(link =>
            {
                var linkItemUrl = string.Format("{0}/{1}", workItemsEndpointUrl, link.DestinationItemId);
                // Unlike the lookup in GetRelationIndex, this call also passes the link's
                // IsReversedDirection flag to the factory.
                return relationFactory.CreateTfsWorkItemRelation(
                    linkItemUrl,
                    link.LinkType,
                    link.IsReversedDirection);
            });
            return relations;
        }
    }
}
