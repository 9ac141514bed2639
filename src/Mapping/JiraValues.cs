/*
 * Turns a Jira field value given as JSON into a list of strings, using the field's metadata to
 * decide how to read it. Both public methods work the same way. When the metadata type is "array"
 * and the token is a JArray, each element goes through a single-value extractor; otherwise the
 * whole token is read as one element. Null results are then dropped, so an unreadable value gives
 * an empty list and never a null entry. The string variant reads the attribute named in the
 * metadata, while the email variant always reads "emailAddress".
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Mapping
{
    public class JiraValues
    {
        public static List<string> ExtractStringListFromJiraValue(JToken jiraValue, JiraFieldMeta fieldMeta)
        {
            // Both checks must hold: an "array" field whose token is not a JArray goes down the
            // single-value path instead.
            var arrayValue = "array".Equals(fieldMeta.Type);
            if (arrayValue && jiraValue is JArray)
            {
                var valuesList = jiraValue.Select(val => ExtractStringFromSingleJiraValue(val, fieldMeta));
                return valuesList.Where(val => val != null).ToList();
            }
            else
            {
                return new List<string> { ExtractStringFromSingleJiraValue(jiraValue, fieldMeta) }.Where(val => val != null).ToList();
            }            
        }

        private static string ExtractStringFromSingleJiraValue(JToken jiraValue, JiraFieldMeta fieldMeta)
        {
            // A compound value is an object whose text sits under CompoundValueAttributeName. For
            // example, with compound name "value" and child name "child",
            // {"value":"Red","child":{"value":"Dark"}} gives "Red - Dark".
            if (fieldMeta.HasCompoundValue && jiraValue is JObject)
            {
                if (jiraValue[fieldMeta.CompoundValueAttributeName] == null)
                {
                    return null;
                }
                var mainValue = jiraValue[fieldMeta.CompoundValueAttributeName].Value<string>();
                if (fieldMeta.HasChildValue && jiraValue[fieldMeta.ChildValueAttributeName] != null)
                {
                    var childValue = jiraValue[fieldMeta.ChildValueAttributeName] as JObject;
                    // A child attribute that is present but is not an object, or lacks the
                    // compound attribute, discards the whole element and not just the child part.
                    if (childValue == null || childValue[fieldMeta.CompoundValueAttributeName] == null)
                    {
                        return null;
                    }
                    mainValue += " - " + childValue[fieldMeta.CompoundValueAttributeName].Value<string>();
                }
                return mainValue;
            }
            // Scalars are read only for non-compound fields, so a scalar on a compound field or an
            // object on a plain field yields null and is filtered out.
            if (!fieldMeta.HasCompoundValue && jiraValue is JValue)
            {
                return jiraValue.Value<string>();
            }
            return null;
        }

        public static List<string> ExtractEmailListFromJiraValue(JToken jiraValue, JiraFieldMeta fieldMeta)
        {
            var arrayValue = "array".Equals(fieldMeta.Type);
            if (arrayValue && jiraValue is JArray)
            {
                var valuesList = jiraValue.Select(val => ExtractEmailFromSingleJiraValue(val, fieldMeta));
                return valuesList.Where(val => val != null).ToList();
            }
            else
            {
                return new List<string> {
                    ExtractEmailFromSingleJiraValue(jiraValue, fieldMeta)
                }.Where(val => val != null).ToList();
            }
        }

        private static string ExtractEmailFromSingleJiraValue(JToken jiraValue, JiraFieldMeta fieldMeta)
        {
            // Mirrors ExtractStringFromSingleJiraValue except that the main and child text are
            // always read from "emailAddress". The child object is still located through
            // ChildValueAttributeName.
            if (fieldMeta.HasCompoundValue && jiraValue is JObject)
            {
                if (jiraValue["emailAddress"] == null)
                {
                    return null;
                }
                var mainValue = jiraValue["emailAddress"].Value<string>();
                if (fieldMeta.HasChildValue && jiraValue[fieldMeta.ChildValueAttributeName] != null)
                {
                    // A child entry that is not an object with an "emailAddress" attribute drops
                    // the element.
                    var childValue = jiraValue[fieldMeta.ChildValueAttributeName] as JObject;
                    if (childValue == null || childValue["emailAddress"] == null)
                    {
                        return null;
                    }
                    mainValue += " - " + childValue["emailAddress"].Value<string>();
                }
                return mainValue;
            }
            if (!fieldMeta.HasCompoundValue && jiraValue is JValue)
            {
                return jiraValue.Value<string>();
            }
            return null;
        }
    }
}
