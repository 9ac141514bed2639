using System;

namespace synchronizer.Connectors.Tfs.Models.Links
{
    /// <summary>
    /// A link from a work item to the work item with DestinationItemId, of the link type with the
    /// given reference name. Two links are equal when destination, link type (ignoring case) and
    /// direction are equal.
    /// </summary>
    public class WorkItemsLink : IItemsLink
    {
        public int DestinationItemId { get; }

        public string LinkType { get; }

        public bool IsReversedDirection { get; set; }

        public WorkItemsLink(int destinationItemId, string linkType, bool isReversedDirection)
        {
            DestinationItemId = destinationItemId;
            LinkType = linkType;
            IsReversedDirection = isReversedDirection;
        }

        public bool EqualToRelatedLink(IItemsLink itemsLink)
        {
            return itemsLink != null
                   && DestinationItemId == itemsLink.DestinationItemId
                   && string.Equals(LinkType, itemsLink.LinkType, StringComparison.OrdinalIgnoreCase)
                   && IsReversedDirection == itemsLink.IsReversedDirection;
        }

        public override bool Equals(object obj)
        {
            return EqualToRelatedLink(obj as IItemsLink);
        }

        /// <summary>
        /// Leaves out the direction, which may be flipped after construction.
        /// </summary>
        public override int GetHashCode()
        {
            return DestinationItemId ^ (LinkType == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(LinkType));
        }

        public override string ToString()
        {
            return $"{LinkType} {(IsReversedDirection ? "<-" : "->")} #{DestinationItemId}";
        }
    }
}
