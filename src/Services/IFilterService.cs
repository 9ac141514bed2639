/*
 * Applies a sync profile's filters to Jira issues, given as JSON tokens with field metadata, and
 * to work items, returning the filtered sequences.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    public interface IFilterService
    {
        IEnumerable<JToken> FilterIssues(SyncProfile profile, Dictionary<string, JiraFieldMeta> jiraFieldsMeta, IEnumerable<JToken> issues);
        IEnumerable<IItem> FilterWorkItems(SyncProfile profile, IEnumerable<IItem> workItems);
    }
}
