/*
 * Reads JIRA values of string-like types into string lists. It writes one string back, either as a
 * plain JSON string or wrapped in an object under the field's compound attribute name. Reading
 * also keeps JIRA's rendered value when that value is a string. Every written value first goes
 * through the field's allowed-value constraint.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using synchronizer.Mapping;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraStringCaster : JiraCaster
    {
        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            var valueList = JiraValues.ExtractStringListFromJiraValue(jiraValue.Value, fieldMeta);
            // For the TFS tags field, underscores become spaces, so "release_candidate" is stored
            // as "release candidate".
            if (mapping.TfsField == "System.Tags")
            {
                valueList = valueList.Select(x => x.Replace("_", " ")).ToList();
            }

            return IntermediateFieldValue.IntermediateFieldValueWithRendered(valueList, TryToExtractValueIfString(jiraValue.RenderedValue));
        }

        private LanguageExt.Option<string> TryToExtractValueIfString(LanguageExt.Option<JToken> renderedValue)
        {
            // A rendered value of any other JSON type, such as an object, gives None rather than
            // its text.
            return renderedValue.Bind(value => value.Type.Equals(JTokenType.String) ? value.Value<string>() : LanguageExt.Option<string>.None);
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            // A null or empty Value list clears the field even when a raw value is present.
            if (value.Value == null || value.Value.Count == 0)
            {
                return EmptyJiraValue(fieldMeta);
            }
            else
            {
                // A raw value takes priority over the first list item, so the list only has to be
                // non-empty for RawValue to be sent.
                if (value.HasRawValue)
                {
                    return ConvertStringToJiraValue(value.RawValue, fieldMeta);
                }
                else
                {
                    return ConvertStringToJiraValue(value.Value[0], fieldMeta);
                }
            }
        }

        private static JToken EmptyJiraValue(JiraFieldMeta fieldMeta)
        {
            // Compound fields, which are written as objects, are cleared with null. Plain fields
            // are cleared with an empty string.
            return (fieldMeta.HasCompoundValue) ? (JToken)(new JValue((object)null)) : (JToken)(new JValue(""));
        }

        /// <summary>
        /// Convert given raw value if possible to JToken.
        /// Note: Data must have been validated properly before this is called.
        /// </summary>
        public JToken ConvertStringToJiraValue(string value, JiraFieldMeta fieldMeta)
        {
            // The constraint check runs before any JSON is built, so a value it rejects never
            // reaches the object or string below.
            fieldMeta.AllowedValueConstraint().Check(value);

            if (fieldMeta.HasCompoundValue)
            {
                return new JObject(
                    new JProperty(fieldMeta.CompoundValueAttributeName, value)
                    );
            }
            else
            {
                return new JValue(value);
            }
        }
    }
}
