/*
 * Narrows the links of one TFS work item to those that should be synchronized as plain links. For
 * each link it loads the work item at the other end, drops the link when that item belongs to
 * another project, and drops links that hierarchy synchronization handles. Other-end items are
 * fetched one at a time, blocking on each asynchronous call.
 */
using log4net;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Domain;
using synchronizer.Extensions;
using synchronizer.Tfs4jira2.Synchronization.Model;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace synchronizer.Tfs4jira2.Synchronization.LinkFilter
{
    public class TfsLinksFilter
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsLinksFilter));

        private readonly IItemsSource itemsSource;
        private readonly SynchronizationProfile synchronizationProfile;

        public TfsLinksFilter(IItemsSource itemsSource, SynchronizationProfile synchronizationProfile)
        {
            this.itemsSource = itemsSource;
            this.synchronizationProfile = synchronizationProfile;
        }

        /// <summary>
        /// OtherEndOfTfsLink throws ArgumentException when workItem.Id is on neither end of a link.
        /// </summary>
        public IList<ItemsLink> Filter(IItem workItem, IList<ItemsLink> links, CancellationToken cancellationToken)
        {
            return links
                .Select(link => (link, otherItem: itemsSource.GetItem(link.OtherEndOfTfsLink(workItem.Id), cancellationToken).SynchronouslyGetResult()))
                .Where(tuple => AreFromTheSameProject(tuple.otherItem, workItem, tuple.link))
                .Where(tuple => !IsUsedByHierarchy(tuple.link))
                .Select(filteredTuples => filteredTuples.link)
                .ToList();
        }

        /// <summary>
        /// Returns false whenever hierarchy sync is off. Otherwise a match on either the profile's
        /// hierarchy Jira link type or the TFS hierarchy link type name marks the link as
        /// hierarchy.
        /// </summary>
        private bool IsUsedByHierarchy(ItemsLink link)
        {
            if (!synchronizationProfile.HierarchySyncIsOn)
                return false;

            return synchronizationProfile.HierarchyJiraLinkType == link.JiraLinkType || link.TfsLinkType.Equals("System.LinkTypes.Hierarchy");
        }

        /// <summary>
        /// Compares ProjectId with an ordinal, case-sensitive string.Equals, so two null ids also
        /// count as the same project.
        /// </summary>
        private bool AreFromTheSameProject(IItem workItem1, IItem workItem2, ItemsLink link)
        {
            if (string.Equals(workItem1.ProjectId, workItem2.ProjectId))
            {
                return true;
            }

            Log.Debug($"Skipping link {link} because work items #{workItem1.Id} and #{workItem2.Id} are form different projects");
            return false;
        }
    }
}
