/*
 * Collects Jira issue links to create and to remove in two public lists that start empty. A link
 * already in the relevant list is skipped, using JiraIssueLink's own equality. The ItemsLink
 * overloads first turn a cross-system link into a JiraIssueLink.
 */
using System.Collections.Generic;
using log4net;
using synchronizer.Domain.Entity;


namespace synchronizer.Tfs4jira2.Synchronization.Model
{
    public class JiraIssueLinks
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraIssueLinks));

        public List<JiraIssueLink> ToAdd;
        public List<JiraIssueLink> ToRemove;

        public JiraIssueLinks()
        {
            ToAdd = new List<JiraIssueLink>();
            ToRemove = new List<JiraIssueLink>();
        }

        public void Add(JiraIssueLink jiraIssueLink)
        {
            // Contains relies on JiraIssueLink.Equals, so what counts as a duplicate is defined by
            // that type.
            if (ToAdd.Contains(jiraIssueLink))
            {
                return;
            }

            Log.Debug($"Adding Jira issue link {jiraIssueLink}, to list of links to create");
            ToAdd.Add(jiraIssueLink);
        }
        
        public void Add(ItemsLink itemsLink, SynchronizationDirection synchronizationDirection)
        {
            // The direction flag is true only when the ItemsLink is inverted and data flows from
            // TFS to Jira; otherwise false is passed.
            Add(new JiraIssueLink(itemsLink, itemsLink.IsLinkDirectionInverted && synchronizationDirection == SynchronizationDirection.TfsToJira));
        }

        public void Remove(JiraIssueLink jiraIssueLink)
        {
            if (ToRemove.Contains(jiraIssueLink))
            {
                return;
            }


            Log.Debug($"Adding Jira issue link {jiraIssueLink}, to list of links to remove");
            ToRemove.Add(jiraIssueLink);
        }

        public void Remove(ItemsLink itemsLink)
        {
            // Command remove accepts forward and invert direction, and this is not known at the moment
            Remove(new JiraIssueLink(itemsLink, false));
            Remove(new JiraIssueLink(itemsLink, true));
        }
    }
}
