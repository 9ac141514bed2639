/*
 * Immutable description of a link to a destination work item, with a reference name that carries
 * the link direction for directional link types.
 */
namespace synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsWorkItemRelation
    {
        public int DestinationItemId { get; }
        public string LinkType { get; }
        public bool IsReversed { get; }
        public string LinkTypeReferenceName { get; }
        public string DestinationItemUrl { get; }

        private string LinkDirection => IsReversed ? REVERSE_DIRECTION : FORWARD_DIRECTION;

        private const string RELATED_LINK = "System.LinkTypes.Related";
        public const string REVERSE_DIRECTION = "-Reverse";
        public const string FORWARD_DIRECTION = "-Forward";
        private bool Directional { get; }

        public TfsWorkItemRelation(string destinationItemUrl, int destinationItemId, string linkType, bool isReversed)
        {
            DestinationItemUrl = destinationItemUrl;
            DestinationItemId = destinationItemId;
            LinkType = linkType;
            IsReversed = isReversed;

            // Every link type except System.LinkTypes.Related counts as directional, and this must
            // be set before the reference name below reads it. For example,
            // System.LinkTypes.Hierarchy with isReversed true gives
            // System.LinkTypes.Hierarchy-Reverse, while Related gets no suffix.
            Directional = !RELATED_LINK.Equals(linkType);
            LinkTypeReferenceName = Directional ? $"{LinkType}{LinkDirection}" : LinkType;
        }
    }
}
