/*
 * Holds one link with both its Jira side (link id, issue keys, numeric link type) and its TFS side
 * (work item ids, link type name, topology and direction flags). Constructors build it from the
 * Jira side, from the TFS side or from both. The missing side stays None or default until code
 * such as ItemsLinkEnricher fills it in. Equality is decided by ItemsLinkPair.
 */
using System;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;

namespace synchronizer.Tfs4jira2.Synchronization.Model
{
    public class ItemsLink
    {
        /// <summary>
        /// Set only by the Jira-side constructors; links built from TFS ids keep 0.
        /// </summary>
        public readonly int JiraLinkId;
        public Option<string> JiraIssue1Key;
        public Option<string> JiraIssue2Key;
        public int JiraLinkType; // ItemsLinkTypesMapping.JiraLinkType
        public Option<int> TfsWorkItem1Id;
        public Option<int> TfsWorkItem2Id;
        public string TfsLinkType; // ItemsLinkTypesMapping.TfsLinkType
        public bool IsTfsNetworkLinkType;
        public bool IsLinkDirectionInverted;

        /// <summary>
        /// The string keys convert implicitly to Option, so a null key becomes None.
        /// </summary>
        public ItemsLink(int jiraLinkId, string jiraIssue1Key, string jiraIssue2Key, int jiraLinkType)
        {
            JiraLinkId = jiraLinkId;
            JiraIssue1Key = jiraIssue1Key;
            JiraIssue2Key = jiraIssue2Key;
            JiraLinkType = jiraLinkType;
        }

        public ItemsLink(int jiraLinkId, string jiraIssueKey1, string jiraIssueKey2, int jiraLinkType, bool invertedDirection) :
            this(jiraLinkId, jiraIssueKey1, jiraIssueKey2, jiraLinkType)
        {
            IsLinkDirectionInverted = invertedDirection;
        }

        /// <summary>
        /// Builds a link from the TFS side: both Jira keys stay None and JiraLinkId stays 0.
        /// </summary>
        public ItemsLink(int jiraLinkType, int tfsWorkItem1Id, int tfsWorkItem2Id, string tfsLinkType)
        {
            JiraLinkType = jiraLinkType;
            TfsWorkItem1Id = tfsWorkItem1Id;
            TfsWorkItem2Id = tfsWorkItem2Id;
            TfsLinkType = tfsLinkType;
        }

        public ItemsLink(int jiraLinkType, int tfsWorkItem1Id, int tfsWorkItem2Id, string tfsLinkType, bool invertedDirection) :
            this(jiraLinkType, tfsWorkItem1Id, tfsWorkItem2Id, tfsLinkType)
        {
            IsLinkDirectionInverted = invertedDirection;
        }

        public ItemsLink(int jiraLinkId, string jiraIssue1Key, string jiraIssue2Key, int jiraLinkType, int tfsWorkItem1Id, int tfsWorkItem2Id, string tfsLinkType)
        {
            JiraLinkId = jiraLinkId;
            JiraIssue1Key = jiraIssue1Key;
            JiraIssue2Key = jiraIssue2Key;
            JiraLinkType = jiraLinkType;
            TfsWorkItem1Id = tfsWorkItem1Id;
            TfsWorkItem2Id = tfsWorkItem2Id;
            TfsLinkType = tfsLinkType;
        }

        public override string ToString()
        {
            return $"ItemsLink[\"{JiraIssue1Key}/{TfsWorkItem1Id}\"=({JiraLinkType}/{TfsLinkType})=>\"{JiraIssue2Key}/{TfsWorkItem2Id}\"]";
        }

        /// <summary>
        /// Returns false for null and for objects that are not ItemsLink; otherwise uses the typed
        /// Equals.
        /// </summary>
        public override bool Equals(object other)
        {
            ItemsLink otherItemsLink = other as ItemsLink;
            return otherItemsLink != null && Equals(otherItemsLink);
        }

        /// <summary>
        /// Returns the key on the opposite end. For a link "ABC-1" to "ABC-2", passing "ABC-2"
        /// returns "ABC-1". If the opposite end is None, ValueUnsafe yields null. A key on neither
        /// end throws ArgumentException, and a null argument throws on Equals.
        /// </summary>
        public string OtherEndOfJiraLink(string jiraIssueKey)
        {
            if(JiraIssue1Key.IsSome && jiraIssueKey.Equals(JiraIssue1Key.ValueUnsafe()))
            {
                return JiraIssue2Key.ValueUnsafe();
            }

            if(JiraIssue2Key.IsSome && jiraIssueKey.Equals(JiraIssue2Key.ValueUnsafe()))
            {
                return JiraIssue1Key.ValueUnsafe();
            }

            throw new ArgumentException($"Tried to get other end of JIRA link for #{jiraIssueKey} which is not part of {this}");
        }

        /// <summary>
        /// Integer counterpart of OtherEndOfJiraLink; a None opposite end yields 0 from
        /// ValueUnsafe.
        /// </summary>
        public int OtherEndOfTfsLink(int workItemId)
        {
            if(TfsWorkItem1Id.IsSome && workItemId == TfsWorkItem1Id.ValueUnsafe())
            {
                return TfsWorkItem2Id.ValueUnsafe();
            }

            if(TfsWorkItem2Id.IsSome && workItemId == TfsWorkItem2Id.ValueUnsafe())
            {
                return TfsWorkItem1Id.ValueUnsafe();
            }

            throw new ArgumentException($"Tried to get other end of TFS link for #{workItemId} which is not part of {this}");
        }

        /// <summary>
        /// Builds an ItemsLinkPair from the two links and returns its AreEqual verdict.
        /// </summary>
        public bool Equals(ItemsLink otherItemsLink)
        {
            ItemsLinkPair linkPair = new ItemsLinkPair(this, otherItemsLink);
            return linkPair.AreEqual();
        }
    }
}
