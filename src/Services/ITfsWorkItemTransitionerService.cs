/*
 * Declares one cancellable call that takes a mapped field with its metadata, the Jira field
 * metadata, the work item and the Jira issue, and transitions the work item if needed. The service
 * is also IConfigured.
 */
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using System.Collections.Generic;
using System.Threading;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    public interface ITfsWorkItemTransitionerService : IConfigured
    {
        void TransitionWorkItemIfNeeded(FieldMappingWithMeta fieldMappingWithMeta, SynchronizationContext context, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IItem workItem, JToken issue, CancellationToken cancellationToken);
    }
}
