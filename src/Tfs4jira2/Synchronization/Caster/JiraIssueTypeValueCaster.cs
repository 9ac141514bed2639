/*
 * Resolves which TFS work item type a Jira issue maps to, delegating to FieldMapper with the
 * stored field metadata and TFS service. It also writes that type onto a work item. The type is
 * written into the profile's type field only when the profile does not report a default type
 * field; otherwise the item is returned unchanged.
 */
using System.Collections.Generic;
using System.Threading;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Synchronization.Caster
{
    public class JiraIssueTypeValueCaster
    {
        private readonly ITfsService tfsService;

        private readonly Dictionary<string, JiraFieldMeta> fieldsMetadata;


        public JiraIssueTypeValueCaster(Dictionary<string, JiraFieldMeta> fieldsMetadata, ITfsService tfsService)
        {
            this.fieldsMetadata = fieldsMetadata;
            this.tfsService = tfsService;
        }

        public string FromJira(JToken jiraIssue, SynchronizationContext context, CancellationToken cancellationToken) 
            => GetIssueMappedType(jiraIssue, context, cancellationToken);

        private string GetIssueMappedType(JToken issue, SynchronizationContext context, CancellationToken cancellationToken)
            => FieldMapper.GetTfsIssueType(tfsService, context, fieldsMetadata, issue, cancellationToken);

        public IItem EnsureWorkitemTypeIsSetProperly(IItem workItem, string type, SyncProfile syncProfile)
        {
            if (!syncProfile.HasDefaultTfsWorkItemTypeField)
            {
                workItem.Fields[syncProfile.TfsWorkItemTypeField] = type;
            }
            
            return workItem;
        }
    }
}
