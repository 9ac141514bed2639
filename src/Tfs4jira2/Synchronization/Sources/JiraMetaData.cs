/*
 * Answers two questions from a Jira project's create metadata: whether an issue type has a given
 * field, and which issue type carries the epic-name field. Both read the first project in the JSON
 * returned by JiraService.GetCreateMeta and walk its issuetypes array. The metadata is fetched
 * once per profile Guid and kept for the life of the instance, so the same instance does not see
 * later changes.
 */
using log4net;
using LanguageExt;
using Newtonsoft.Json.Linq;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mime;

namespace synchronizer.Tfs4jira2.Synchronization.Sources
{
    public class JiraMetaData
    {
        private readonly JiraService jiraService;
        private readonly Dictionary<Guid, JContainer> cachedCreateMeta = new Dictionary<Guid, JContainer>();

        public JiraMetaData(JiraService jiraService)
        {
            this.jiraService = jiraService;
        }

        public bool IssueTypeContainsField(SyncProfile syncProfile, string fieldName, string issueType)
        {
            // Fields whose names start with ###TFS4JIRA### or timetracking are reported as present
            // for every issue type, without consulting the metadata.
            if (fieldName.StartsWith("###TFS4JIRA###") || fieldName.StartsWith("timetracking"))
            {
                return true;
            }
            // Only projects[0] is examined. The issue type name must match exactly, case included,
            // and an unknown type returns false below.
            JToken jToken = GetCreateMeta(syncProfile)["projects"][0]["issuetypes"]
                .FirstOrDefault(
                    jType => jType["name"].Value<string>().Equals(issueType)
                    );

            if (jToken == null)
            {
                return false;
            }
            return jToken["fields"][fieldName] != null;
        }

        public Option<string> GetEpicIssueTypeName(SyncProfile syncProfile)
        {
            foreach (var issueType in GetCreateMeta(syncProfile)["projects"][0]["issuetypes"])
            {
                // Returns the name of the first issue type, in metadata order, that has any field
                // whose schema passes IsEpicNameField, or None if no type does.
                if (issueType["fields"]
                    .Select(field => ((JProperty)field).Name)
                    .Select(key => issueType["fields"][key]["schema"])
                    .Exists(IsEpicNameField))
                {
                    return issueType["name"].Value<string>();
                }
            }

            return Option<string>.None;
        }

        private bool IsEpicNameField(JToken fieldSchema)
        {
            // The null-conditional handles fields without a schema, so such fields simply don't
            // match.
            return fieldSchema?["custom"] != null && fieldSchema["custom"].Value<string>().Equals("com.pyxis.greenhopper.jira:gh-epic-label");
        }

        private JContainer GetCreateMeta(SyncProfile syncProfile)
        {
            // The first call for a given Guid goes to Jira, and later calls reuse the stored
            // JContainer.
            if (cachedCreateMeta.ContainsKey(syncProfile.Guid))
            {
                return cachedCreateMeta[syncProfile.Guid];
            }

            cachedCreateMeta[syncProfile.Guid] = JiraService.GetCreateMeta(syncProfile);
            return cachedCreateMeta[syncProfile.Guid];
        }
    }
}
