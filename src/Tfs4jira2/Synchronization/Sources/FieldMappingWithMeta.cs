/*
 * Picks which configured field mapping applies to a TFS or Jira field, for one work item and one
 * Jira issue type. Both lookup directions filter the profile's mappings the same way. The mapping
 * must name the requested field, JiraMetaData must report its Jira field for the issue type, and
 * the work item must have its TFS field. Among the mappings that remain, a default one is
 * preferred. The JToken overloads read the issue type name from the issue and delegate to the
 * string overloads.
 */
using LanguageExt;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using System.Linq;

namespace synchronizer.Tfs4jira2.Synchronization.Sources
{
    public class FieldMappingWithMeta
    {
        private SyncProfile syncProfile;
        private JiraMetaData jiraMetaData;

        public FieldMappingWithMeta(SyncProfile syncProfile, JiraMetaData jiraMetaData)
        {
            this.syncProfile = syncProfile;
            this.jiraMetaData = jiraMetaData;
        }

        public Option<FieldMapping> MappingForTfsField(IItem workItem, JToken issue, string tfsFieldId)
        {
            var issueType = GetIssueType(issue);
            return MappingForTfsField(workItem, issueType, tfsFieldId);
        }

        public Option<FieldMapping> MappingForTfsField(IItem workItem, string issueType, string tfsFieldId)
        {
            // Sorting by IsDefault descending puts true first, and the sort is stable. With
            // mappings A (not default) and B (default) for the same field, B is chosen. Without a
            // default, the first in profile order wins. If nothing survives the filters,
            // FirstOrDefault supplies null as the result.
            var orDefault =
                syncProfile.FieldMappings.Where(m => tfsFieldId.Equals(m.TfsField))
                .Filter(m => jiraMetaData.IssueTypeContainsField(syncProfile, m.JiraField, issueType))
                .Filter(m => workItem.Fields.Contains(m.TfsField))
                .OrderByDescending(m => m.IsDefault)
                .FirstOrDefault();

            return orDefault;
        }

        public Option<FieldMapping> MappingForJiraField(IItem workItem, JToken issue, string jiraFieldId)
        {
            string issueType = GetIssueType(issue);
            return MappingForJiraField(workItem, issueType, jiraFieldId);
        }

        public Option<FieldMapping> MappingForJiraField(IItem workItem, string issueType, string jiraFieldId)
        {
            var orDefault =
                syncProfile.FieldMappings.Where(m => jiraFieldId.Equals(m.JiraField))
                .Filter(m => jiraMetaData.IssueTypeContainsField(syncProfile, m.JiraField, issueType))
                .Filter(m => workItem.Fields.Contains(m.TfsField))
                .OrderByDescending(m => m.IsDefault)
                .FirstOrDefault();

            return orDefault;
        }

        private string GetIssueType(JToken issue)
        {
            // Reads fields.issuetype.name from the issue JSON; the chained indexers fail if any
            // segment of that path is missing.
            return issue["fields"]["issuetype"]["name"].Value<string>();
        }
    }
}
