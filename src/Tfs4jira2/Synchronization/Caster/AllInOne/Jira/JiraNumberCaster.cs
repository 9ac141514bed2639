/*
 * Converts JIRA number values to and from strings in the invariant culture. When writing, only the
 * first item is sent, as a JSON number.
 */
using System.Linq;
using System.Globalization;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Mapping;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraNumberCaster : JiraCaster
    {
        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            // Parsing and reformatting normalizes each item, so "1.50" becomes "1.5". A comma
            // decimal such as "1,5" throws because the invariant culture is used.
            var str = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture))
                .ToList();
            return new IntermediateFieldValue(str);
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.Value == null || value.Value.Count == 0)
            {
                return JiraEmptyValue(fieldMeta);
            }
            else
            {
                double num = double.Parse(value.Value[0], CultureInfo.InvariantCulture);
                return new JValue(num);
            }
        }

        private JToken JiraEmptyValue(JiraFieldMeta fieldMeta)
        {
            // Both branches give JSON null, so an empty number clears the field whether or not it
            // is compound.
            return fieldMeta.HasCompoundValue ? new JValue((object)null) : new JValue((object)null);
        }
    }
}
