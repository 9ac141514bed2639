/*
 * Mirrors a SOAP work item's related links as IItemsLink values and keeps the work item's own link
 * list in step on Add, Remove and AddParent. Only RelatedLink entries are mirrored, and other link
 * kinds stay in the work item's list untouched. A link's direction is stored as reversed when its
 * end is not the forward end, and a parent is a reversed System.LinkTypes.Hierarchy link. Added
 * and removed links are not tracked, so reading those two properties throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Tfs.Models.Links;

namespace synchronizer.Connectors.Tfs.Soap.Models.Links
{
    public class TfsSoapItemsLinkCollection : IItemsLinkCollection
    {
        /// <summary>
        /// This is the work item's own Links list, so every change made through it alters the work
        /// item directly.
        /// </summary>
        private readonly IList tfsSoapItemLinks;
        private readonly IList<IItemsLink> itemsLinksCollection;
        private readonly WorkItemLinkTypeCollection workItemLinkTypeCollection;

        /// <summary>
        /// Read-only wrapper over the live list, so later Add and Remove calls show through it.
        /// </summary>
        public IEnumerable<IItemsLink> ItemsLinks => new ReadOnlyCollection<IItemsLink>(itemsLinksCollection);

        public IEnumerable<IItemsLink> RemovedItemLinks =>
            throw new NotImplementedException("Removed links are not tracked in SOAP");

        public IEnumerable<IItemsLink> AddedItemLinks =>
            throw new NotImplementedException("Added links are not tracked in SOAP");

        public TfsSoapItemsLinkCollection(WorkItem workItem)
        {
            tfsSoapItemLinks = workItem.Links;
            workItemLinkTypeCollection = workItem.Store.WorkItemLinkTypes;
            itemsLinksCollection =
                tfsSoapItemLinks
                    .OfType<RelatedLink>()
                    .Map(link => new WorkItemsLink(
                        link.RelatedWorkItemId,
                        link.LinkTypeEnd.LinkType.ReferenceName,
                        !link.LinkTypeEnd.IsForwardLink))
                    .Cast<IItemsLink>()
                    .ToList();
        }

        public void Add(IItemsLink itemsLink)
        {
            itemsLinksCollection.Add(itemsLink);
            // The link type end is chosen by reference name and direction through
            // FindWorkItemLinkTypeEnd.
            tfsSoapItemLinks.Add(new RelatedLink(FindWorkItemLinkTypeEnd(itemsLink), itemsLink.DestinationItemId));
        }

        public bool Remove(IItemsLink itemsLink)
        {
            // Equality here is IItemsLink.Equals, and the work item's list is touched only when a
            // local link was removed.
            if (!itemsLinksCollection.Remove(itemsLink))
            {
                return false;
            }

            // Rebuilds each RelatedLink as a WorkItemsLink in order to compare them. Only the
            // first match is removed, and true is returned even when none matches.
            tfsSoapItemLinks.OfType<RelatedLink>()
                .Find(link => new WorkItemsLink(link.RelatedWorkItemId, link.LinkTypeEnd.LinkType.ReferenceName, !link.LinkTypeEnd.IsForwardLink)
                    .EqualToRelatedLink(itemsLink))
                .IfSome(relatedLink => tfsSoapItemLinks.Remove(relatedLink));
            return true;
        }

        public void AddParent(int parentId)
        {
            var parentWorkItemLink = GetParentWorkItemLink();
            IItemsLink parentItemsLink = new WorkItemsLink(parentId, "System.LinkTypes.Hierarchy", true);

            // For example, with current parent 10, AddParent(12) removes the link to 10 and adds
            // one to 12, while AddParent(10) changes nothing.
            if (parentWorkItemLink.IsNone || !parentItemsLink.Equals(parentWorkItemLink.ValueUnsafe()))
            {
                parentWorkItemLink.IfSome(link => Remove(link));
                Add(parentItemsLink);
            }
        }

        public Option<int> GetParentId()
        {
            var parentWorkItemLink = GetParentWorkItemLink();
            return parentWorkItemLink
                .Bind(parentLink => Option<int>.Some(parentLink.DestinationItemId));
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public IEnumerator<IItemsLink> GetEnumerator() => itemsLinksCollection.GetEnumerator();

        private Option<IItemsLink> GetParentWorkItemLink()
        {
            var parentWorkItemLink = itemsLinksCollection
                .FirstOrDefault(link => link.IsReversedDirection && link.LinkType.Equals("System.LinkTypes.Hierarchy"));

            if (parentWorkItemLink != null)
            {
                return Option<IItemsLink>.Some(parentWorkItemLink);
            }

            return Option<IItemsLink>.None;
        }

        private WorkItemLinkTypeEnd FindWorkItemLinkTypeEnd(IItemsLink itemsLink)
        {
            var workItemLinkType = workItemLinkTypeCollection
                .FirstOrDefault(linkType => linkType.ReferenceName.Equals(itemsLink.LinkType));

            // Returns null when no link type in the store has the link's reference name.
            return itemsLink.IsReversedDirection ? workItemLinkType?.ReverseEnd : workItemLinkType?.ForwardEnd;
        }
    }
}
