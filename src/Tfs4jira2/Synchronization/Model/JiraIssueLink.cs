using LanguageExt.UnsafeValueAccess;
using synchronizer.Exceptions;

namespace synchronizer.Tfs4jira2.Synchronization.Model
{
    /// <summary>
    /// Represents a link between two issues in Jira
    ///
    /// Outward issue name = is blocked by/is child of
    /// Inward issue name = blocks/is parent of
    /// </summary>
    public class JiraIssueLink
    {
        public int LinkId;
        public string InwardIssueKey;
        public string OutwardIssueKey;
        public int TypeId;

        public JiraIssueLink(int linkId, string inwardIssueKey, string outwardIssueKey, int typeId)
        {
            LinkId = linkId;
            InwardIssueKey = inwardIssueKey;
            OutwardIssueKey = outwardIssueKey;
            TypeId = typeId;
        }

        /// <summary>
        /// Will automatically detect correct ItemsLink direction and setup the JiraIssueLink keys
        /// </summary>
        /// <param name="itemsLink"></param>
        /// <param name="invert">True for a reverse link, False for normal link</param>
        /// <exception cref="SynchronizationException"></exception>
        public JiraIssueLink(ItemsLink itemsLink, bool invert = false)
        {
            // Both keys are checked before any ValueUnsafe call, so no key is ever read from an
            // empty option.
            if (itemsLink.JiraIssue1Key.IsNone || itemsLink.JiraIssue2Key.IsNone)
            {
                // Don't know how this would happen
                throw new SynchronizationException(
                    $"Error creating JiraIssueLink object from ItemsLink: {itemsLink} because at least one issue key is not set");
            }

            LinkId = itemsLink.JiraLinkId;
            TypeId = itemsLink.JiraLinkType;

            // Inverting only swaps which stored issue becomes inward; LinkId and TypeId are the
            // same either way.
            if (invert)
            {
                InwardIssueKey = itemsLink.JiraIssue2Key.ValueUnsafe();
                OutwardIssueKey = itemsLink.JiraIssue1Key.ValueUnsafe();
            }
            else
            {
                InwardIssueKey = itemsLink.JiraIssue1Key.ValueUnsafe();
                OutwardIssueKey = itemsLink.JiraIssue2Key.ValueUnsafe();
            }
        }

        public override string ToString()
        {
            return $"JiraIssueLink[id:{LinkId} \"{InwardIssueKey}\"={TypeId}=>\"{OutwardIssueKey}\"]";
        }

        // for some reason equals is overloaded. Have a look at
        // https://stackoverflow.com/questions/33990109/icollection-contains-not-working-properly

        public override bool Equals(object obj)
        {
            // Anything that is not a JiraIssueLink, including null, arrives here as null and
            // compares unequal.
            return Equals(obj as JiraIssueLink);
        }

        private bool Equals(JiraIssueLink other)
        {
            if (other == null)
            {
                return false;
            }

            // If the jira ids are considered, the links will never be considered the same when sending create link to jira
            if (LinkId != 0 && LinkId == other.LinkId)
            {
                return true;
            }

            // Keys compare ordinally and case-sensitively, so the same type with swapped keys is a
            // different link.
            return TypeId == other.TypeId
                && string.Equals(InwardIssueKey, other.InwardIssueKey)
                && string.Equals(OutwardIssueKey, other.OutwardIssueKey)
            ;
        }
    }
}
