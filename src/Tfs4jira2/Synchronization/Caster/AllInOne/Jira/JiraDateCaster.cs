/*
 * Converts Jira date-only values to and from intermediate strings. From Jira, each "yyyy-MM-dd"
 * string is parsed and re-emitted in the "u" pattern. Toward Jira, only the first intermediate
 * value is used and reduced back to its date, and a null or empty list becomes a JSON null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraDateCaster : JiraCaster
    {
        private const string JiraDateFormat = "yyyy-MM-dd";

        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            List<string> stringValues = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta)
                .Select(v => DateTime.ParseExact(v, JiraDateFormat, null).ToString("u")).ToList();
            return new IntermediateFieldValue(stringValues);
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.Value == null || value.Value.Count == 0)
            {
                return GetEmptyJiraValue();
            }
            
            // AdjustToUniversal shifts a value carrying an offset to UTC before the date is taken,
            // so a time near midnight can land on the neighbouring day. Values after the first are
            // ignored.
            return new JValue(DateTime.Parse(value.Value[0], null, DateTimeStyles.AdjustToUniversal).ToString(JiraDateFormat));
        }

        private JToken GetEmptyJiraValue()
        {
            return new JValue((object)null);
        }
    }
}
