/*
 * Resolves and maintains subtask-to-parent relations on both sides of a sync. For TFS work items
 * it looks up the configured subtask link type, follows a reversed link of that type to load the
 * parent, and links or unlinks items through the items sink. For Jira issue JSON it reads the
 * subtask flag and parent key and fetches the parent issue. The TFS paths start from that link
 * type, and a NoSync direction or no matching type makes them return null or do nothing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Utils;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
	public class SubtaskSynchronizationService : ISubtaskSynchronizationService
	{
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SubtaskSynchronizationService));

		private readonly IJiraService _jiraService;
		private readonly SubTaskLinks subTaskLinks ;

		public SubtaskSynchronizationService(IJiraService jiraService, ITfsService tfsService)
		{
			_jiraService = jiraService;
				subTaskLinks = new SubTaskLinks();
		}

		/// <summary>
		/// Returns null when subtask sync is off; otherwise the first link type whose ReferenceName
		/// matches the profile's TfsLinkTypeForSubtasks under ordinal, case-sensitive comparison,
		/// or null if none matches.
		/// </summary>
		private ITfsWorkItemLinkType GetSubtaskTfsWorkItemLinkType(SynchronizationContext context, CancellationToken cancellationToken)
		{
			if (context.SyncProfile.SubtaskSyncDirection == ESyncDirection.NoSync)
			{
				return null;
			}

			return context.TfsConnector.GetLinkTypesSource().GetLinkTypesForSubtasks(cancellationToken)
				.Filter(linkType => string.Equals(linkType.ReferenceName, context.SyncProfile.TfsLinkTypeForSubtasks, StringComparison.Ordinal))
				.FirstOrDefault();
		}


		public async Task<IItem> GetParentIfMappedAsSubtask(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
		{
			if (!context.SynchronizationProfile.IsWorkItemMappedAsSubtask(workItem))
			{
				return null;
			}

			IItem parent = null;
		

			// Only ItemNotFoundException is caught: a parent that cannot be opened is logged as a
			// warning and null is returned, the same result as an item with no parent link.
			try
			{
				parent = await GetParentWorkItemWithoutSingleLevelCheck(workItem, context, cancellationToken);
		
			}
			catch (ItemNotFoundException e)
			{
				Log.Warn($"Cannot open parent work item of #{workItem.Id}", e);
			}

			return parent;
		}

		public async Task<IItem> GetParentWorkItemWithoutSingleLevelCheck(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
		{
			var subtaskTfsWorkItemLinkType = GetSubtaskTfsWorkItemLinkType(context, cancellationToken);
			if (subtaskTfsWorkItemLinkType == null)
			{
				return null;
			}

			// Only the first reversed link of the subtask type is followed; if several exist, the
			// rest are ignored.
			var parentWorkItemLink = workItem.ItemsLinkCollection.ItemsLinks.FirstOrDefault(link => SubtaskParentPredicate(link, subtaskTfsWorkItemLinkType.ReferenceName));
			if (parentWorkItemLink == null)
			{
				return null;
			}

			var parentTfsWorkItem = await context.TfsConnector.GetItemsSource().GetItem(parentWorkItemLink.DestinationItemId, cancellationToken).ConfigureAwait(false);
			return parentTfsWorkItem;
		}

		public JToken GetParentIfMappedAsSubtask(JToken subtask, SyncProfile syncProfile)
		{
			// Indexes the issue JSON directly, so the issue must carry fields.issuetype.subtask;
			// fields.parent.key is read only once that flag is true.
			var isSubtask = subtask["fields"]["issuetype"]["subtask"].Value<bool>();
			if (!isSubtask)
			{
				return null;
			}

			var parentKey = subtask["fields"]["parent"]["key"].Value<string>();
			return _jiraService.GetIssue(parentKey, syncProfile);
		}

		public void LinkToParent(IItem workItem, IItem parentWorkItem, SynchronizationContext context, CancellationToken cancellationToken)
		{
			subTaskLinks.LinkToParent(
				workItem
				, parentWorkItem
				, GetSubtaskTfsWorkItemLinkType(context, cancellationToken)
				, context
				, cancellationToken);
		}

		public void UnlinkFromParent(IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
		{
			var subtaskTfsWorkItemLinkType = GetSubtaskTfsWorkItemLinkType(context, cancellationToken);
			if (subtaskTfsWorkItemLinkType == null)
			{
				return;
			}

			// Materialized with ToList before removal so the loop does not enumerate the
			// collection it modifies; every reversed link of the subtask type is removed, whatever
			// item it targets.
			var links2Remove = workItem.ItemsLinkCollection.ItemsLinks
				.Where(link => SubtaskParentPredicate(link, subtaskTfsWorkItemLinkType.ReferenceName)).ToList();

			foreach (var itemsLink in links2Remove)
			{
				workItem.ItemsLinkCollection.Remove(itemsLink);
			}

			// Saving only when a link was removed skips the write for items that had no parent
			// link.
			if (links2Remove.Count > 0)
			{
				context.TfsConnector.GetItemsSink().Save(workItem, cancellationToken).SyncResult();
			}
		}

		private bool SubtaskParentPredicate(IItemsLink link, string parentMappingReferenceName)
		{
			return link.LinkType.Equals(parentMappingReferenceName) && link.IsReversedDirection;
		}
	}
}
