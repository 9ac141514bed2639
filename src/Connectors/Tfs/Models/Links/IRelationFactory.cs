/*
 * Builds TFS work-item relations for a destination item URL, either from a link type and a
 * direction flag or from a link-type reference name alone.
 */
using synchronizer.Connectors.Tfs.Rest.Models.Links;

namespace synchronizer.Connectors.Tfs.Models.Links
{
    public interface IRelationFactory
    {
        TfsWorkItemRelation CreateTfsWorkItemRelation(string destinationItemUrl, string linkType, bool isReversed);
        TfsWorkItemRelation CreateTfsWorkItemRelation(string destinationItemUrl, string linkTypeReferenceName);
    }
}
