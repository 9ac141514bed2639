using System;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Mapping;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    /**
     * This is referred to when the field type is not defined but is rather a list of strings in the (non standard) 'schema.type'.
     * At the moment this is known to happen for fields like
     * * "issuelinks"
     * * "comment"
     * * "issuekey"
     */
    public class JiraUnknownCaster : JiraCaster
    {

        /// <summary>
        /// Reading always throws; an unknown field can only be cleared.
        /// </summary>
        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            throw new NotSupportedException("Reading 'unknown' JIRA field type value is not supported");
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            // Only an empty value can be written, as a JSON null; any content throws.
            if (value.Value == null || value.Value.Count == 0)
            {
                return GetEmptyJiraValueForUnknownField(fieldMeta);
            }
            else
            {
                throw new Exception("Non empty value for 'unknown' JIRA field type, value write is not yet supported");
            }
        }

        private JToken GetEmptyJiraValueForUnknownField(JiraFieldMeta fieldMeta)
        {
            // Both branches return a JSON null.
            return (fieldMeta.HasCompoundValue) ? (JToken)(new JValue((object)null)) : (JToken)(new JValue((object)null));
        }
    }
}
