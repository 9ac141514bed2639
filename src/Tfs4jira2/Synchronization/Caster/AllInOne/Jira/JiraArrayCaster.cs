/*
 * Turns a list of intermediate string values into a Jira JSON array by running a per-element
 * caster given at construction. Only this direction is implemented; converting a Jira value to an
 * intermediate value throws NotSupportedException.
 */
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Collections.Generic;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraArrayCaster : JiraCaster
    {
        /// <summary>
        /// Converts one single-valued IntermediateFieldValue into a Jira token, with the sync
        /// profile passed through.
        /// </summary>
        private Func<SyncProfile, IntermediateFieldValue, JToken> caster;

        public JiraArrayCaster(
            Func<SyncProfile, IntermediateFieldValue, JToken> caster)
        {
            this.caster = caster;
        }

        private JToken GetEmptyJiraValue()
        {
            return new JArray();
        }


        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            throw new NotSupportedException();
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            List<string> valueArray = value.Value;
            // An empty list gives an empty JArray, not a null token.
            if (valueArray.Count == 0)
            {
                return GetEmptyJiraValue();
            }
            
            JArray jiraArray = new JArray();
            foreach (string val in valueArray)
            {
                IntermediateFieldValue intermediateFieldValue = new IntermediateFieldValue(val);
                // Null elements are dropped, so ["a", null, "b"] gives a two-element array.
                if (val != null)
                {
                    jiraArray.Add(caster.Invoke(syncProfile, intermediateFieldValue));
                }
            }

            return jiraArray;
        }
    }
}
