/*
 * Flattens a Jira issue JSON object into its key and a map from field name to string values. The
 * field metadata is first extended so that each field is also listed under its real Jira name.
 * Each field of the issue is then converted through that metadata when it has an entry. Otherwise
 * it is kept as its raw JSON text.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using synchronizer.Mapping;

namespace synchronizer.Models
{
    public class IssueModel
    {
        public string Key { get; set; }
        public Dictionary<string, IEnumerable<string>> Fields { get; set; }

        public IssueModel(JToken issue, Dictionary<string, JiraFieldMeta> jiraFieldsMeta)
        {
            var updatedJiraFieldsMeta = getAllJiraFieldsMeta(jiraFieldsMeta);

            Key = issue["key"].Value<string>();
            Fields = new Dictionary<string, IEnumerable<string>>();
            foreach (JProperty field in issue["fields"])
            {

                IEnumerable<string> values;
                // A field with no metadata becomes a one-item list holding its JSON text as
                // ToString renders it.
                if(!(updatedJiraFieldsMeta).ContainsKey(field.Name))
                {
                    values = new List<string>{field.Value.ToString()};
                }
                else
                {
                    values = JiraValues.ExtractStringListFromJiraValue(field.Value, updatedJiraFieldsMeta[field.Name]);
                }
                Fields.Add(field.Name, values);
            }
        }

        /* If TFS and Jira field has same Name, we only have TFS field in jiraFieldsMeta. So we have to update revert this back */
        private Dictionary<string,JiraFieldMeta> getAllJiraFieldsMeta(Dictionary<string,JiraFieldMeta> jiraFieldsMeta)
        {
            var updatedJiraFieldsMeta = new Dictionary<string,JiraFieldMeta>();
            foreach(var pair in jiraFieldsMeta)
            {
                // Only keys that FieldMapper maps to a different name gain a second entry under
                // that mapped name. Both dictionaries are then merged into the map used for
                // lookups.
                if(pair.Key != FieldMapper.ToJiraRealFieldName(pair.Key))
                {
                    updatedJiraFieldsMeta.Add(FieldMapper.ToJiraRealFieldName(pair.Key), pair.Value);
                }
            }
            return DictionaryExtensions.Merge(jiraFieldsMeta, updatedJiraFieldsMeta);
        }
    }
}
