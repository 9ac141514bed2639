/*
 * Turns a work item URL and a link type name into a TfsWorkItemRelation. The URL goes through
 * TrimEndingSlash, and the text after its last slash is parsed as the destination item id. The
 * two-argument overload first splits a direction suffix off a server reference name, then
 * delegates to the three-argument one.
 */
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Helpers;
using System;

namespace synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class RelationFactory : IRelationFactory
    {
        public TfsWorkItemRelation CreateTfsWorkItemRelation(string destinationItemUrl, string linkType, bool isReversed)
        {
            string trimmedEndingSlashUrl = destinationItemUrl.TrimEndingSlash();
            int extractedDestinationItemId = ExtractDestinationItemId(trimmedEndingSlashUrl);
            return new TfsWorkItemRelation(trimmedEndingSlashUrl, extractedDestinationItemId, linkType, isReversed);
        }

        public TfsWorkItemRelation CreateTfsWorkItemRelation(string destinationItemUrl, string linkTypeReferenceName)
        {
            // Example: "System.LinkTypes.Hierarchy-Reverse" gives type
            // "System.LinkTypes.Hierarchy" and isReversed true, while a name with neither suffix
            // is kept as is and treated as forward.
            bool isReversed = linkTypeReferenceName.EndsWith("-Reverse");
            string linkType = isReversed
                ? linkTypeReferenceName.Replace("-Reverse", string.Empty)
                : linkTypeReferenceName.Replace("-Forward", string.Empty);

            return CreateTfsWorkItemRelation(destinationItemUrl, linkType, isReversed);
        }

        private int ExtractDestinationItemId(string destinationItemUrl)
        {
            int lastSubstringIndex = destinationItemUrl.LastIndexOf("/", StringComparison.Ordinal);
            // A URL ending in "/42" yields 42, Convert.ToInt32 throws FormatException when the
            // last segment isn't an integer, and with no slash at all LastIndexOf gives -1 so the
            // whole string is parsed.
            return Convert.ToInt32(destinationItemUrl.Substring(lastSubstringIndex + 1));
        }
    }
}
