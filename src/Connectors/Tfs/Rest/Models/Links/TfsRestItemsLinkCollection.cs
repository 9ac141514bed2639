/*
 * Holds the work-item-to-work-item links of one work item, built from its REST relations and then
 * tracked for edits. The constructor only stores the relations. Fetch downloads the server's
 * relation types, keeps the relations whose Rel matches a type with usage "workItemLink", and
 * turns each into a WorkItemsLink through RelationFactory. Afterwards Add, Remove and AddParent
 * record edits in separate added and removed lists, while enumeration and GetParentId read only
 * the fetched links minus removed ones.
 */
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsRestItemsLinkCollection : IFetchableItemsLinkCollection
    {
        private const string RELATION_TYPE = "workItemLink";
        private const string PARENT_REFERENCE_NAME = "System.LinkTypes.Hierarchy";
        private readonly IList<WorkItemRelation> relations;
        private readonly SafeVssConnection safeVssConnection;
        private readonly IList<IItemsLink> itemsLinksCollection;
        private readonly IList<IItemsLink> removedItemsLinksCollection = new List<IItemsLink>();
        private readonly IList<IItemsLink> addedItemsLinksCollection = new List<IItemsLink>();
        /// <summary>
        /// Assigned only in Fetch, and only when there is at least one relation.
        /// </summary>
        private List<WorkItemRelationType> relationTypes;

        public IEnumerable<IItemsLink> ItemsLinks => itemsLinksCollection;

        public IEnumerable<IItemsLink> RemovedItemLinks => removedItemsLinksCollection;

        public IEnumerable<IItemsLink> AddedItemLinks => addedItemsLinksCollection;

        public TfsRestItemsLinkCollection(IEnumerable<WorkItemRelation> relations, SafeVssConnection safeVssConnection)
        {
            // A null relation list is treated as empty, so Fetch later returns without any server
            // call; ToArray puts the relations into a new array, so later changes to the caller's
            // sequence don't reach this object.
            if (relations == null)
            {
                relations = Enumerable.Empty<WorkItemRelation>();
            }

            if (safeVssConnection == null)
            {
                throw new ArgumentNullException(nameof(safeVssConnection));
            }

            this.relations = relations.ToArray();
            this.safeVssConnection = safeVssConnection;
            itemsLinksCollection = new List<IItemsLink>();
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            if (relations.IsNullOrEmpty())
            {
                return;
            }

            WorkItemTrackingHttpClient workItemTrackingHttpClient = safeVssConnection.GetClient<WorkItemTrackingHttpClient>();
            // Relation types are requested once per Fetch and reused for every relation in the
            // loop below.
            relationTypes = await workItemTrackingHttpClient.GetRelationTypesAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            IRelationFactory relationFactory = new RelationFactory();
            foreach (WorkItemRelation relation in relations)
            {
                FillItemsLinksCollection(relationFactory, relation);
            }
        }

        private void FillItemsLinksCollection(IRelationFactory relationFactory, WorkItemRelation relation)
        {
            // A relation whose Rel matches no relation type with usage "workItemLink" adds nothing
            // to the collection.
            foreach (WorkItemRelationType workItemRelationType in relationTypes)
            {
                if (IsRelationBetweenWorkItems(relation, workItemRelationType))
                {
                    TfsWorkItemRelation currentRelation = relationFactory.CreateTfsWorkItemRelation(relation.Url, relation.Rel);
                    itemsLinksCollection.Add(new WorkItemsLink(currentRelation.DestinationItemId, currentRelation.LinkType, currentRelation.IsReversed));
                }
            }
        }

        /// <summary>
        /// The new link goes only to AddedItemLinks; ItemsLinks, enumeration and GetParentId don't
        /// see it.
        /// </summary>
        public void Add(IItemsLink itemsLink)
        {
            addedItemsLinksCollection.Add(itemsLink);
        }

        /// <summary>
        /// Only a link present among the fetched links is moved to RemovedItemLinks; otherwise
        /// nothing is recorded and false is returned.
        /// </summary>
        public bool Remove(IItemsLink itemsLink)
        {
            if (itemsLinksCollection.Remove(itemsLink))
            {
                removedItemsLinksCollection.Add(itemsLink);
                return true;
            }

            return false;
        }

        public void AddParent(int parentId)
        {
            Option<IItemsLink> parentLink = GetParentWorkItemLink();
            IItemsLink newParentLink = new WorkItemsLink(parentId, PARENT_REFERENCE_NAME, true);
            // Example: with fetched parent 10, AddParent(12) moves link 10 to RemovedItemLinks and
            // puts 12 in AddedItemLinks, while AddParent(10) finds an equal link by
            // WorkItemsLink's Equals and changes nothing.
            if (parentLink.IsNone || !newParentLink.Equals(parentLink.ValueUnsafe()))
            {
                parentLink.IfSome(link => Remove(link));
                Add(newParentLink);
            }
        }

        public Option<int> GetParentId()
        {
            Option<IItemsLink> parentLink = GetParentWorkItemLink();
            // The implicit int-to-Option conversion makes a found parent Some(id); no parent link
            // gives None.
            return parentLink.Bind(link => (Option<int>)link.DestinationItemId);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<IItemsLink> GetEnumerator()
        {
            return itemsLinksCollection.GetEnumerator();
        }

        private Option<IItemsLink> GetParentWorkItemLink()
        {
            // The parent is the reversed Hierarchy link, which is what RelationFactory makes from
            // "System.LinkTypes.Hierarchy-Reverse"; if several exist, the first one wins.
            IItemsLink parentLink = itemsLinksCollection.FirstOrDefault(link => link.IsReversedDirection && link.LinkType.Equals(PARENT_REFERENCE_NAME));
            if (parentLink != null)
            {
                return Option<IItemsLink>.Some(parentLink);
            }

            return Option<IItemsLink>.None;
        }

        private bool IsRelationBetweenWorkItems(WorkItemRelation relation, WorkItemRelationType workItemRelationType)
        {
            return relation.Rel.Equals(workItemRelationType.ReferenceName) && RELATION_TYPE.Equals(workItemRelationType.Attributes["usage"]);
        }
    }
}
