/*
 * Decides whether two ItemsLink records describe the same link; each end of a link may carry a TFS
 * work item id and a Jira issue key. AreEqual first requires the same non-zero Jira link type and
 * then compares the ends. For TFS network links, either end may match either end. For other links,
 * the ends are compared in order, crosswise when link1's direction is inverted. The pair counts as
 * equal only if each end is identified on both links by an issue key or a work item id.
 */
using System.Collections.Generic;

namespace synchronizer.Tfs4jira2.Synchronization.Model
{
    public class ItemsLinkPair
    {
        private readonly ItemsLink link2;
        private readonly ItemsLink link1;
        
        /// <summary>
        /// A slot is set only when both links carry it; a value present on just one link is not
        /// compared.
        /// </summary>
        private bool WorkItem1IsSet => link1.TfsWorkItem1Id.IsSome && link2.TfsWorkItem1Id.IsSome;
        private bool WorkItem2IsSet => link1.TfsWorkItem2Id.IsSome && link2.TfsWorkItem2Id.IsSome;
        private bool Issue1IsSet => link1.JiraIssue1Key.IsSome && link2.JiraIssue1Key.IsSome;
        private bool Issue2IsSet => link1.JiraIssue2Key.IsSome && link2.JiraIssue2Key.IsSome;

        /// <summary>
        /// Direction is taken from link1 only. For example, link1 A→B inverted and link2 B→A
        /// compare A with A, so there is no mismatch.
        /// </summary>
        private bool Issue1KeysNotEqual => Issue1IsSet && 
            (
                !link1.JiraIssue1Key.Equals(link2.JiraIssue1Key) && !link1.IsLinkDirectionInverted
            ||  !link1.JiraIssue1Key.Equals(link2.JiraIssue2Key) && link1.IsLinkDirectionInverted
            );
            
        private bool Issue2KeysNotEqual => Issue2IsSet &&
            (
                !link1.JiraIssue2Key.Equals(link2.JiraIssue2Key) && !link1.IsLinkDirectionInverted
            || !link1.JiraIssue2Key.Equals(link2.JiraIssue1Key) && link1.IsLinkDirectionInverted
            );
            
        /// <summary>
        /// Unlike the other three checks, this one needs only link1's id. It then requires the
        /// particular link2 id it is compared against, rather than both links' ids in the same
        /// slot.
        /// </summary>
        private bool WorkItem1IdsNotEqual => link1.TfsWorkItem1Id.IsSome &&
            (
                !link1.TfsWorkItem1Id.Equals(link2.TfsWorkItem1Id) && !link1.IsLinkDirectionInverted && link2.TfsWorkItem1Id.IsSome
            || !link1.TfsWorkItem1Id.Equals(link2.TfsWorkItem2Id) && link1.IsLinkDirectionInverted && link2.TfsWorkItem2Id.IsSome
            );
            
        private bool WorkItem2IdsNotEqual => WorkItem2IsSet &&
            (
                !link1.TfsWorkItem2Id.Equals(link2.TfsWorkItem2Id) && !link1.IsLinkDirectionInverted
            || !link1.TfsWorkItem2Id.Equals(link2.TfsWorkItem1Id) && link1.IsLinkDirectionInverted
            );
        
        public ItemsLinkPair(ItemsLink link1, ItemsLink link2)
        {
            this.link1 = link1;
            this.link2 = link2;
        }

        public bool DoHaveTheSameType()
        {
            // A link type of 0 never matches, even when both links have it.
            return link1.JiraLinkType == link2.JiraLinkType && link1.JiraLinkType != 0;
        }

        public bool OneOfThemIsTfsNetworkLink()
        {
            return link1.IsTfsNetworkLinkType || link2.IsTfsNetworkLinkType;
        }
        
        /// <summary>
        /// Order-free match: each of link1's ids must equal one of link2's, so 1→2 matches 2→1.
        /// </summary>
        private bool IsMatchBetweenWorkItems()
        {
            return
                (link1.TfsWorkItem1Id.Equals(link2.TfsWorkItem1Id) || link1.TfsWorkItem1Id.Equals(link2.TfsWorkItem2Id)) 
                &&
                (link1.TfsWorkItem2Id.Equals(link2.TfsWorkItem1Id) || link1.TfsWorkItem2Id.Equals(link2.TfsWorkItem2Id));
        }

        private bool IsMatchBetweenIssues()
        {
            return
                (link1.JiraIssue1Key.Equals(link2.JiraIssue1Key) || link1.JiraIssue1Key.Equals(link2.JiraIssue2Key)) 
                &&
                (link1.JiraIssue2Key.Equals(link2.JiraIssue2Key) || link1.JiraIssue2Key.Equals(link2.JiraIssue1Key));
        }
        
        public bool AreEqual()
        {
            if (!DoHaveTheSameType())
            {
                return false;
            }

            if (OneOfThemIsTfsNetworkLink())
            {
                // Network links are compared ignoring direction, and only when both ends of that
                // kind are set on both links.
                if (WorkItem1IsSet && WorkItem2IsSet && !IsMatchBetweenWorkItems())
                {
                    return false;
                }
                
                if (Issue1IsSet && Issue2IsSet && !IsMatchBetweenIssues())
                {
                    return false;
                }
            }
            else
            {
                // Directed comparison: a mismatch at any one end rules the pair out.
                var areNotEqual = new List<bool>
                {
                    Issue1KeysNotEqual,
                    Issue2KeysNotEqual,
                    WorkItem1IdsNotEqual,
                    WorkItem2IdsNotEqual
                };
            
                if (areNotEqual.Contains(true))
                {
                    return false;
                }
            }

            // Even with no mismatch, each end must be identified on both links. For example, two
            // links with issue keys only at end 1 and nothing at end 2 are not equal.
            if (!Issue1IsSet && !WorkItem1IsSet)
            {
                return false;
            }

            if (!Issue2IsSet && !WorkItem2IsSet)
            {
                return false;
            }
            
            return true;
        }
    }
}
