/*
 * Completes an ItemsLink with the other system's side of the link. The Jira link type is mapped to
 * a TFS link type through the profile's first items-linking configuration. Jira issue keys are
 * resolved to work item ids by fetching each issue from Jira, and work item ids are resolved to
 * issue keys by fetching each work item through the context's TFS connector. Each Fill method
 * changes the given link in place and returns that same instance, so the calls can be chained.
 */
using LanguageExt;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Extensions;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using System.Linq;
using System.Threading;

namespace synchronizer.Tfs4jira2.Synchronization.Enricher
{
    public class ItemsLinkEnricher
    {
        private readonly JiraSource jiraSource;
        private readonly JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster;
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster;

        /// <summary>
        /// Leaves all three collaborators unset; FillTfsLinkType is the only method that does not
        /// use them.
        /// </summary>
        public ItemsLinkEnricher()
        {

        }

        public ItemsLinkEnricher(JiraSource jiraSource,
                                 JiraSynchronizedWorkItemCaster jiraSynchronizedWorkItemCaster,
                                 TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster)
        {
            this.jiraSource = jiraSource;
            this.jiraSynchronizedWorkItemCaster = jiraSynchronizedWorkItemCaster;
            this.tfsSynchronizedIssueCaster = tfsSynchronizedIssueCaster;
        }

        /// <summary>
        /// On a match, sets the TFS link type, the direction-inversion flag and whether the TFS
        /// link type has network topology, which is asked of the connector's link types source. A
        /// Jira link type with no mapping throws SynchronizationException and leaves the link
        /// unchanged.
        /// </summary>
        public virtual ItemsLink FillTfsLinkType(SynchronizationContext context, ItemsLink itemsLink, CancellationToken cancellationToken)
        {
            FindItemLinkTypesMappingByJiraLinkType(context.SynchronizationProfile, itemsLink.JiraLinkType)
                .Match(linkType => { itemsLink.IsTfsNetworkLinkType = context.TfsConnector.GetLinkTypesSource().DoesLinkTypeHasNetworkTopology(linkType.TfsLinkType, cancellationToken); itemsLink.TfsLinkType = linkType.TfsLinkType; itemsLink.IsLinkDirectionInverted = linkType.IsLinkDirectionInverted; },
                    () => { throw new SynchronizationException($"Could not find mapping for Jira link type: {itemsLink.JiraLinkType} in Items Linking configuration"); });

            return itemsLink;
        }

        /// <summary>
        /// Each Jira key that is present overwrites its work item id with the caster's result,
        /// which can be None. A None key leaves the matching id as it was.
        /// </summary>
        public virtual ItemsLink FillTfsWorkItemIds(ItemsLink itemsLink)
        {
            itemsLink.JiraIssue1Key.IfSome(issueKey1 => itemsLink.TfsWorkItem1Id = GetWorkItemIdForIssueKey(issueKey1));
            itemsLink.JiraIssue2Key.IfSome(issueKey2 => itemsLink.TfsWorkItem2Id = GetWorkItemIdForIssueKey(issueKey2));
            return itemsLink;
        }

        /// <summary>
        /// Mirror of FillTfsWorkItemIds. Each present work item id overwrites its Jira key, so a
        /// work item the caster cannot map sets that key to None.
        /// </summary>
        public virtual ItemsLink FillJiraIssueKeys(SynchronizationContext context, ItemsLink itemsLink, CancellationToken cancellationToken)
        {
            itemsLink.TfsWorkItem1Id.IfSome(workItemId1 => itemsLink.JiraIssue1Key = GetIssueKeyForWorkItemId(context, workItemId1, cancellationToken));
            itemsLink.TfsWorkItem2Id.IfSome(workItemId2 => itemsLink.JiraIssue2Key = GetIssueKeyForWorkItemId(context, workItemId2, cancellationToken));
            return itemsLink;
        }

        /// <summary>
        /// Only the first linking configuration is consulted. When there is no configuration or no
        /// matching Jira link type, the result is null, and LanguageExt's implicit conversion turns
        /// it into None.
        /// </summary>
        private Option<ItemsLinkTypesMapping> FindItemLinkTypesMappingByJiraLinkType(SynchronizationProfile synchronizationProfile, int jiraLinkType)
        {
            return synchronizationProfile.ItemsLinkingConfigurations
                .FirstOrDefault()?
                .LinkTypesMappings
                .FirstOrDefault(linkTypesMapping => linkTypesMapping.JiraLinkType.Equals(jiraLinkType));
        }

        /// <summary>
        /// Fetches the whole issue from Jira on every call; nothing is cached between calls.
        /// </summary>
        private Option<int> GetWorkItemIdForIssueKey(string issueKey)
        {
            JToken issue = jiraSource.GetIssue(issueKey);
            return jiraSynchronizedWorkItemCaster.GetWorkItemIdFromJiraIssue(issue);
        }

        private Option<string> GetIssueKeyForWorkItemId(SynchronizationContext context, int workItemId, CancellationToken cancellationToken)
        {
            var itemsSource = context.TfsConnector.GetItemsSource();
            var workItem = itemsSource.GetItem(workItemId, cancellationToken).SynchronouslyGetResult();
            return tfsSynchronizedIssueCaster.GetIssueKeyFromWorkItem(workItem, context.SynchronizationProfile);
        }
    }
}
