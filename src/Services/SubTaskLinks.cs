/*
 * Makes a work item's reversed-direction links of the given subtask link type point at exactly one
 * parent. It removes links of that type to any other item, then uses a None check over links to
 * the given parent to decide whether to add a new reversed link to it. The item is saved through
 * the TFS items sink only when something changed, and a null link type makes the whole call a
 * no-op.
 */
using Microsoft.VisualStudio.Services.WebApi;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Services
{
	public class SubTaskLinks
	{
		public void LinkToParent(IItem workItem, IItem parentWorkItem, ITfsWorkItemLinkType subtaskTfsWorkItemLinkType
		, SynchronizationContext context
		, System.Threading.CancellationToken cancellationToken)
		{
				if (subtaskTfsWorkItemLinkType == null)
				{
					return;
				}

				// Runs before the parent check, so afterwards only links to parentWorkItem remain
				// of this type; e.g. links to #5 and #9 with parent #9 leave only the #9 link, and
				// the method reports true.
				bool otherParentLinkRemoved = RemoveAllOtherParentLinks(workItem, subtaskTfsWorkItemLinkType.ReferenceName, parentWorkItem);
				bool parentAlreadyLinked = workItem.ItemsLinkCollection.ItemsLinks
						.Where(ParentPredicate(subtaskTfsWorkItemLinkType.ReferenceName))
						.None(itemsLink => itemsLink.DestinationItemId.Equals(parentWorkItem.Id));

				if (parentAlreadyLinked)
				{
					workItem.ItemsLinkCollection.Add(new WorkItemsLink(parentWorkItem.Id, subtaskTfsWorkItemLinkType.ReferenceName, true));
				}

				if (otherParentLinkRemoved || parentAlreadyLinked)
				{
					context.TfsConnector.GetItemsSink().Save(workItem, cancellationToken).SyncResult();
				}
		
		}


		private bool RemoveAllOtherParentLinks(IItem workItem, string referenceName, IItem parentTask)
		{
			var links2Remove = workItem.ItemsLinkCollection.ItemsLinks
					.Where(ParentPredicate(referenceName))
					.Where(itemsLink => !itemsLink.DestinationItemId.Equals(parentTask.Id)).ToList();

			foreach (var itemsLink in links2Remove)
			{
				workItem.ItemsLinkCollection.Remove(itemsLink);
			}

			return links2Remove.Count > 0;
		}

		private Func<IItemsLink, bool> ParentPredicate(string referenceName)
		{
			return itemsLink => itemsLink.LinkType.Equals(referenceName) && itemsLink.IsReversedDirection;
		}
	}
}
