/*
 * Reads JIRA time-tracking numbers, which are in seconds, as hours for the intermediate value. It
 * writes hours back as a minute string under the attribute names JIRA accepts for time tracking.
 * Writing requires a compound field. The metadata attribute name, which ends in "Seconds", is
 * translated to the matching update name.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Mapping;


namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraTimeTrackingCaster : JiraCaster
    {
        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            var strList = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta);

            if (strList.Count > 0)
            {
                // Seconds are turned into hours with up to two decimals: 5400 gives "1.5", 3600
                // gives "1" and 100 gives "0.03".
                var hours = double.Parse(strList[0], CultureInfo.InvariantCulture) / 3600;
                string str = (hours).ToString("0.##", CultureInfo.InvariantCulture);

                return new IntermediateFieldValue(
                   new List<string> { str });
            }

            // A field with no items gives an empty list, not a null value.
            return IntermediateEmptyValue();
        }

        private static IntermediateFieldValue IntermediateEmptyValue()
        {
            return new IntermediateFieldValue(
                          new List<string> { });
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (value.Value == null || value.Value.Count == 0)
            {
                return JiraEmptyValue(fieldMeta);
            }
            else
            {
                return JiraTimeTrackingValue(value, fieldMeta);
            }
        }
        private JToken JiraTimeTrackingValue(IntermediateFieldValue value, JiraFieldMeta fieldMeta)
        {
            // Hours become whole minutes with an "m" suffix: "1.5" gives "90m" and "0.03" gives
            // "2m", because 1.8 rounds to 2. The round trip is therefore approximate, and 100
            // seconds come back as 120.
            string str = (double.Parse(value.Value[0], CultureInfo.InvariantCulture) * 60).ToString("0", CultureInfo.InvariantCulture) + "m";

            return ConvertTimeTrackingStringToJiraValue(str, fieldMeta);
        }

        private JToken JiraEmptyValue(JiraFieldMeta fieldMeta)
        {
            // Returns null whether or not the field is compound.
            return new JValue((object)null);
        }

        /// <summary>
        /// Convert given time tracking value if possible to JToken.
        /// Note: Data must have been validated properly before this is called.
        /// </summary>
        private JToken ConvertTimeTrackingStringToJiraValue(string value, JiraFieldMeta fieldMeta)
        {
            // Only compound fields are accepted because time tracking is written as an object
            // property, for example {"originalEstimate": "90m"}.
            if (fieldMeta.HasCompoundValue)
            {
                return new JObject(
                    new JProperty(ToJiraRealCompoundValueAttributeName(fieldMeta.CompoundValueAttributeName), value)
                    );
            }
            else
            {
                throw new ArgumentException($"TimeTracking ({fieldMeta.CompoundValueAttributeName}) conversion attempted at non compund value!! FieldMeta Name:{fieldMeta.Name}");
            }
        }

        private string ToJiraRealCompoundValueAttributeName(string name)
        {
            // Any name other than these three throws, so a time-tracking mapping to any other
            // attribute fails at write time.
            switch (name)
            {
                case "originalEstimateSeconds":
                    return "originalEstimate";
                case "remainingEstimateSeconds":
                    return "remainingEstimate";
                case "timeSpentSeconds":
                    return "timeSpent";
            }

            throw new ArgumentException($"Unknown timetracking compound attribute name:{name}");
        }
    }
}
