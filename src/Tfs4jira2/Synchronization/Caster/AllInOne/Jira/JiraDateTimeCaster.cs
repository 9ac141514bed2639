/*
 * Reads JIRA datetime values as UTC strings in the "u" format and writes the first intermediate
 * value back as JIRA timestamp text whose offset has no colon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Mapping;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraDateTimeCaster : JiraCaster
    {
        /// <summary>
        /// The backslashes make the colons literal, so the culture's time separator cannot replace
        /// them. zzz produces an offset such as +04:00.
        /// </summary>
        const string JiraDateTimeFormat = "yyyy-MM-ddTHH\\:mm\\:ss.fffzzz";

        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            // DateTimeOffset's "u" format converts to UTC first, so a time with offset +04:00 is
            // moved back four hours and ends in Z. ParseExact throws on any item that does not
            // match the format.
            var str = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta)
                .Select(v => DateTimeOffset.ParseExact(
                    v, JiraDateTimeFormat, null)
                    .ToString("u"))
                    .ToList();
            return new IntermediateFieldValue(str);
        }
        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.Value == null || value.Value.Count == 0)
            {
                return GetEmptyJiraValue();
            }
            else
            {
                // Parse accepts the "u" strings produced when reading. With a four-digit year, 23
                // characters come before the offset (10 for the date, the T, 8 for the time, the
                // dot and 3 fraction digits), so index 26 is the colon inside zzz.
                var x = DateTimeOffset.Parse(value.Value[0]).ToString(JiraDateTimeFormat);
                // Remove the ":" from the timezone part
                // E.g. "+04:00" => "+0400"
                return new JValue(x.Remove(26, 1));
            }
        }

        private JToken GetEmptyJiraValue()
        {
            // An empty intermediate value clears the field with JSON null.
            return new JValue((object)null);
        }
    }
}
