using System;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Mapping;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    /**
     * This is referred to when the array type field is not defined "array" with items being a known type
     * but is rather a list of strings in the (non standard) 'schema.type' of fields meta.
     * At the moment this is known to happen for fields like
     * * "issuelinks"
     * * "comment"
     * * "issuekey"
     */
    public class JiraUnknownArrayCaster : JiraCaster
    {
        /// <summary>
        /// These fields can never be read; only clearing them is supported.
        /// </summary>
        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            throw new NotSupportedException("Reading 'unknown' JIRA array field type value is not supported");
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            // An empty or null value clears the field with an empty JSON array; any content
            // throws, since its element type is unknown.
            if (value.Value == null || value.Value.Count == 0)
            {
                return EmptyJiraArray();
            }
            else
            {
                throw new Exception("Non empty value for 'unknown' JIRA field type, value write is not yet supported");
            }
        }

        private JArray EmptyJiraArray()
        {
            return new JArray();
        }
    }
}
