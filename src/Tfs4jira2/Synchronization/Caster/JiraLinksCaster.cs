/*
 * Reads the issuelinks array of a Jira issue token and turns each entry into a link model. It
 * produces either ItemsLink values, kept only when the profile's first linking configuration maps
 * their link type, or JiraIssueLink values, filtered by type id and by which side of the link the
 * current issue is on. It also adds or removes ItemsLink lists on a JiraIssueModel's IssueLinks
 * collection. Each entry names only the other issue, under outwardIssue or inwardIssue, so the
 * current issue's key from the token's key field fills the other side.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster
{
	public class JiraLinksCaster
	{
		private readonly SynchronizationProfile synchronizationProfile;

		public JiraLinksCaster(SynchronizationProfile synchronizationProfile)
		{
			this.synchronizationProfile = synchronizationProfile;
		}

		private static readonly ILog Log = LogManager.GetLogger(typeof(JiraLinksCaster));

		/// <summary>
		/// Returns an empty list when the issue has no issuelinks field. Otherwise it converts each
		/// entry and keeps it only if its Jira link type id appears in the configured mapping, so
		/// unmapped link types are dropped without notice.
		/// </summary>
		public virtual IList<ItemsLink> GetIssueLinks(JToken issue)
		{
			var itemsLinks = new List<ItemsLink>();

			var issueKey = issue["key"].Value<string>();

			if (issue["fields"]["issuelinks"] == null)
			{
				return itemsLinks;
			}

			foreach (var linkToken in issue["fields"]["issuelinks"])
			{
				var itemsLink = CreateItemsLinkModelFromIssueLinkJToken(issueKey, linkToken);
				if (ContainsLinksMappingInConfiguration(itemsLink.JiraLinkType))
				{
					itemsLinks.Add(itemsLink);
				}
			}

			return itemsLinks;
		}

		/// <summary>
		/// A link counts as Forward when its inward key equals the current issue and as Backward
		/// otherwise; it is kept only if its type id equals jiraLinkType and the filter flags allow
		/// its side. Example: current issue A with an entry holding outwardIssue B gives inward A
		/// and outward B, so it passes Forward and Both but not Backward.
		/// </summary>
		public virtual IList<JiraIssueLink> GetIssueLinksOfType(JToken issue, int jiraLinkType, LinkDirectionFilter linkDirectionFilter = LinkDirectionFilter.Both)
		{
			var jiraLinks = new List<JiraIssueLink>();

			var issueKey = issue["key"].Value<string>();

			if (issue["fields"]["issuelinks"] == null)
			{
				return jiraLinks;
			}

			foreach (var linkToken in issue["fields"]["issuelinks"])
			{
				var currentJiraLink = CreateJiraIssueLinkFromIssueLinkJToken(issueKey, linkToken);
				var sourceIssueIsCurrentIssue = string.Equals(currentJiraLink.InwardIssueKey, issueKey);
				var appropriateDirection =
					(sourceIssueIsCurrentIssue && linkDirectionFilter.HasFlag(LinkDirectionFilter.Forward))
					|| (!sourceIssueIsCurrentIssue && linkDirectionFilter.HasFlag(LinkDirectionFilter.Backward));

				if (currentJiraLink.TypeId == jiraLinkType && appropriateDirection)
				{
					jiraLinks.Add(currentJiraLink);
				}
			}

			return jiraLinks;
		}

		/// <summary>
		/// Adds each link with the given direction to the model's own IssueLinks and returns that
		/// same instance, changed in place.
		/// </summary>
		public virtual JiraIssueModel AddIssueLinks(JiraIssueModel jiraIssueModel, IList<ItemsLink> itemsLinks, SynchronizationDirection synchronizationDirection)
		{
			foreach (var itemsLink in itemsLinks)
			{
				jiraIssueModel.IssueLinks.Add(itemsLink, synchronizationDirection);
			}

			return jiraIssueModel;
		}

		/// <summary>
		/// Removes each listed link from the model's IssueLinks and returns the same instance,
		/// changed in place.
		/// </summary>
		public virtual JiraIssueModel RemoveIssueLinks(JiraIssueModel jiraIssueModel, IList<ItemsLink> itemsLinks)
		{
			foreach (var itemsLink in itemsLinks)
			{
				jiraIssueModel.IssueLinks.Remove(itemsLink);
			}

			return jiraIssueModel;
		}

		/// <summary>
		/// An entry holding outwardIssue means the current issue is the source, so the current key
		/// goes in the first key position and the other key second; otherwise the order is swapped.
		/// Example: current A with an entry holding inwardIssue B yields B first and A second.
		/// </summary>
		private ItemsLink CreateItemsLinkModelFromIssueLinkJToken(string currentIssueKey, JToken issueLinkJToken)
		{
			var linkId = issueLinkJToken["id"].Value<int>();
			var linkTypeId = issueLinkJToken["type"]["id"].Value<int>();
			var sourceIsCurrentIssue = issueLinkJToken["outwardIssue"] != null;
			var otherIssueKey = sourceIsCurrentIssue
				? issueLinkJToken["outwardIssue"]["key"].Value<string>()
				: issueLinkJToken["inwardIssue"]["key"].Value<string>();

			var itemsLink = new ItemsLink(
				linkId,
				sourceIsCurrentIssue ? currentIssueKey : otherIssueKey,
				sourceIsCurrentIssue ? otherIssueKey : currentIssueKey,
				linkTypeId);

			return itemsLink;
		}

		/// <summary>
		/// Whichever of inwardIssue and outwardIssue is absent is filled with the current issue
		/// key, so both keys of the result are set.
		/// </summary>
		private JiraIssueLink CreateJiraIssueLinkFromIssueLinkJToken(string currentIssueKey, JToken issueLinkJToken)
		{
			var linkId = issueLinkJToken["id"].Value<int>();
			var linkTypeId = issueLinkJToken["type"]["id"].Value<int>();
			var inwardIssueKey = issueLinkJToken["inwardIssue"]?["key"].Value<string>() ?? currentIssueKey;
			var outwardIssueKey = issueLinkJToken["outwardIssue"]?["key"].Value<string>() ?? currentIssueKey;

			return new JiraIssueLink(linkId, inwardIssueKey, outwardIssueKey, linkTypeId);
		}

		/// <summary>
		/// Only the first linking configuration is consulted. When there is none, the
		/// null-conditional yields null and the result is false.
		/// </summary>
		private bool ContainsLinksMappingInConfiguration(int jiraLinkType)
		{
			var itemsLinkingConfiguration = synchronizationProfile.ItemsLinkingConfigurations.FirstOrDefault();
			var linkTypeMapping = itemsLinkingConfiguration
				?.LinkTypesMappings
				.FirstOrDefault(linkTypesMapping => linkTypesMapping.JiraLinkType.Equals(jiraLinkType));

			return linkTypeMapping != null;
		}

		/// <summary>
		/// Flag values tested with HasFlag, so Both (0x03) satisfies both the Forward and the
		/// Backward checks.
		/// </summary>
		public enum LinkDirectionFilter
		{
			Forward = 0x01,
			Backward = 0x02,
			Both = Forward | Backward,
			// Names used for hierarchy links: the current issue is the link's inward issue (Forward)
			// or its outward issue (Backward).
			TfsToJira = Forward,
			JiraToTfs = Backward
		}
	}
}
