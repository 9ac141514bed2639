/*
 * Converts a Jira sprint field into an intermediate value for mapping. The field is expected to be
 * an array whose elements are either JSON objects, handed to JiraGhSprint.FromJToken, or a
 * bracketed string parsed by hand. The chosen sprint is the first one not closed, or the last
 * element when all are closed. It is expressed as an id or a name depending on the mapping mode. A
 * non-array or empty array gives an empty value, while elements of any other token type, or
 * malformed strings, throw.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Mapping
{
    public class SprintValueCaster
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(SprintValueCaster));

        public IntermediateFieldValue JiraValueToIntermediateValue(JToken jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (jiraValue is JArray arrayValue)
            {
                var firstNotClosedSprint = GetFirstNotClosedSprintOrLastClosed(arrayValue);
                if (firstNotClosedSprint != null)
                {
                    // ById yields the numeric id as text, for example "3"; any other mode yields
                    // the name, for example "Sprint 0".
                    return new IntermediateFieldValue(mapping.MappingMode == MappingMode.ById ? 
                        firstNotClosedSprint.Id.ToString() : firstNotClosedSprint.Name);
                }
            }
            return new IntermediateFieldValue();
        }

        /// <summary>
        /// Walks the array in order and stops at the first sprint that is not closed. For example,
        /// [closed 1, open 2, open 3] gives 2, and [closed 1, closed 2] gives 2 because the
        /// variable still holds the last parsed sprint. An empty array returns null. Every element
        /// up to the stopping point is parsed, so a bad element before it throws.
        /// </summary>
        private static JiraGhSprint GetFirstNotClosedSprintOrLastClosed(JArray jArrayFieldValue)
        {
            JiraGhSprint sprint = null;

            foreach (var t in jArrayFieldValue)
            {
                sprint = ExtractSprintFromSomeJTokenFieldValue(t);
                if (!sprint.IsClosed())
                {
                    break;
                }
            }
            return sprint;
        }

        private static JiraGhSprint ExtractSprintFromSomeJTokenFieldValue(JToken singleSprintJToken)
        {
            switch (singleSprintJToken.Type)
            {
                case JTokenType.Object:
                    return ExtractSprintFromJObject(singleSprintJToken as JObject);
                case JTokenType.String:
                    return ExtractSprintFromString(singleSprintJToken.Value<string>());
                default:
                    Log.Debug($"Not recognized sprint value: ({singleSprintJToken})");
                    throw new Exception($"Could not extract sprint from JIRA issue. JIRA has returned JToken of type: { singleSprintJToken.Type }.");
            }
        }

        private static JiraGhSprint ExtractSprintFromJObject(JObject jObject)
        {
            return JiraGhSprint.FromJToken(jObject);
        }

        //format: com.atlassian.greenhopper.service.sprint.Sprint@2a463e14[id=3,rapidViewId=1,state=CLOSED,name=Sprint 0,startDate=2016-03-23T07:54:49.775Z,endDate=2016-04-06T08:54:00.000Z,completeDate=2016-04-06T08:54:43.992Z,sequence=1]
        private static JiraGhSprint ExtractSprintFromString(string sprintString)
        {
            // The start is the character after the first '[' and the end is the last ']', so for
            // the format above the text between the brackets is taken.
            var sprintStartIndex = sprintString.IndexOf('[') + 1;
            var sprintEndIndex = sprintString.LastIndexOf(']');
            if (AreStartAndEndMarkersPresent(sprintStartIndex, sprintEndIndex))
            {
                // values: id=3,rapidViewId=1,state=CLOSED,name=Sprint 0,startDate=2016-03-23T07:54:49.775Z,endDate=2016-04-06T08:54:00.000Z,completeDate=2016-04-06T08:54:43.992Z,sequence=1
                var sprintFields = sprintString.Substring(sprintStartIndex, sprintEndIndex - sprintStartIndex).Split(',');
                var id = TryGetSprintFieldValue(sprintFields, "id=");
                var name = TryGetSprintFieldValue(sprintFields, "name=");
                var state = TryGetSprintFieldValue(sprintFields, "state=");
                // All three fields are required; otherwise control falls through to the exception
                // below. Int32.Parse throws if id is not numeric.
                if (id != null && name != null && state != null)
                {
                    return new JiraGhSprint(Int32.Parse(id), name, state);
                }
            }
            throw new Exception($"Error parsing JIRA sprint from string value: ({sprintString})");
        }

        private static bool AreStartAndEndMarkersPresent(int startIndex, int endIndex)
        {
            // Requiring end greater than start rejects empty brackets: for "x[]", start and end
            // are both 2.
            return startIndex != -1 && endIndex != -1 && endIndex > startIndex;
        }

        private static string TryGetSprintFieldValue(string[] allFields, string fieldMarker)
        {
            // Matching is a case-sensitive prefix test from the start of each field, so "id=" does
            // not match "rapidViewId=". A marker with nothing after it, such as "name=", yields
            // null because of the length check.
            var sprintStateField = allFields.FirstOrDefault(x => x.StartsWith(fieldMarker));
            if (sprintStateField != null && sprintStateField.Length > fieldMarker.Length)
            {
                return sprintStateField.Substring(fieldMarker.Length);
            }
            return null;
        }
    }
}
