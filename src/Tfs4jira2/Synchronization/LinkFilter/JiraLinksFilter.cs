/*
 * Narrows the links of one Jira issue to those that should be synchronized as plain links. A link
 * is kept only when its other end has the same project key prefix and the link is not claimed by
 * hierarchy synchronization.
 */
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Tfs4jira2.Synchronization.LinkFilter
{
    public class JiraLinksFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraLinksFilter));

        private readonly JiraSource jiraSource;
        private readonly SynchronizationProfile synchronizationProfile;

        public JiraLinksFilter(JiraSource jiraSource, SynchronizationProfile synchronizationProfile)
        {
            this.jiraSource = jiraSource;
            this.synchronizationProfile = synchronizationProfile;
        }

        /// <summary>
        /// Calls OtherEndOfJiraLink for each link, which throws ArgumentException if the issue's
        /// own key is on neither end.
        /// </summary>
        public IList<ItemsLink> Filter(JToken issue, IList<ItemsLink> links)
        {
            return links
                .Select(link => (link, otherIssueKey: link.OtherEndOfJiraLink(issue["key"].Value<string>())))
                .Where(tuple => AreFromTheSameProject(tuple.otherIssueKey, issue["key"].Value<string>(), tuple.link))
                .Where(tuple => !IsUsedByHierarchy(tuple.link))
                .Select(tuple => tuple.link)
                .ToList();
        }

        /// <summary>
        /// With hierarchy sync on, a link counts as hierarchy if either its Jira type equals the
        /// profile's hierarchy Jira link type or its TFS type is the TFS hierarchy link type.
        /// </summary>
        public bool IsUsedByHierarchy(ItemsLink link)
        {
            if (!synchronizationProfile.HierarchySyncIsOn)
                return false;

            return synchronizationProfile.HierarchyJiraLinkType == link.JiraLinkType || 
                   "System.LinkTypes.Hierarchy".Equals(link.TfsLinkType);
        }

        /// <summary>
        /// Compares the text before the first '-' ordinally and case-sensitively. "ABC-12" and
        /// "ABC-7" both give "ABC" and are kept, while "ABC-12" and "XYZ-3" are logged and
        /// rejected.
        /// </summary>
        public bool AreFromTheSameProject(string issue1Key, string issue2Key, ItemsLink link)
        {
            if(string.Compare(issue1Key.Split('-').First(), issue2Key.Split('-').First(), StringComparison.Ordinal) != 0)
            {
                Log.Debug($"Skipping link {link} because issues #{issue1Key} and #{issue2Key} are form different projects");
                return false;
            }
            return true;
        }
    }
}
