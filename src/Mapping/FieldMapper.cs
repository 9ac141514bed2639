/*
 * Translates field values between Jira issues, held as JSON tokens, and TFS work items in both
 * directions, following a sync profile's field mappings. Public entry points pick the FieldMapping
 * for a field and check the Jira field metadata. They then pass the value to GetJiraMappedValueFor
 * or GetTfsMappedValueFor, which dispatch on the mapping mode to a user-map transformer, a
 * value-map lookup, or a pair of casters that go through an IntermediateFieldValue. Filtering
 * helpers decide which mappings apply when creating or updating an item. Conversion failures are
 * raised as MappingException carrying the mapping, which GetFieldMappingFrom recovers; a missing
 * mapping raises ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using synchronizer.Mapping.Transformers.Users;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira;
using synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs;
using synchronizer.Tfs4jira2.Synchronization.Model;
using LanguageExt;
using Newtonsoft.Json.Linq;
using System.Threading;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Mapping
{
    public class FieldMapper
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(FieldMapper));

        /// <summary>
        /// Returns the Jira field names of the mappings that ShouldBeUsedForJiraIssue accepts; the
        /// sequence is lazy, so the filter runs only when it is enumerated.
        /// </summary>
        public static IEnumerable<string> GetJiraFieldsMapped(IEnumerable<FieldMapping> fieldMappings, bool forCreate)
        {
            return fieldMappings.Where(fieldMapping => ShouldBeUsedForJiraIssue(fieldMapping, forCreate)).Select(fieldMapping => fieldMapping.JiraField);
        }

        /// <summary>
        /// Decides whether a mapping writes into a Jira issue. A mapping without the TfsToJira flag
        /// is excluded in every case, and on create every other mapping counts. On update, three
        /// kinds are also excluded: bit 4 set in the direction, mappings touching System.CreatedBy
        /// or reporter, and the subtask issue-type mapping. Example: a TfsToJira mapping of
        /// System.CreatedBy to reporter is used when forCreate is true but dropped when it is
        /// false.
        /// </summary>
        public static bool ShouldBeUsedForJiraIssue(FieldMapping fieldMapping, bool forCreate)
        {
            if ((fieldMapping.MappingDirection & MappingDirection.TfsToJira) == 0) { return false; }

            if (forCreate)
            {
                return true;
            }
            
            if ((fieldMapping.MappingDirection & 4) != 0) { return false; }

            // A match on either side is enough, so a reporter mapping from any TFS field is
            // skipped on update too.
            if ("System.CreatedBy".Equals(fieldMapping.TfsField) || "reporter".Equals(fieldMapping.JiraField)) { return false; }

            if ("###TFS4JIRA###.JIRA.subtask.System.WorkItemType".Equals(fieldMapping.TfsField) || "###TFS4JIRA###.JIRA.subtask.issuetype".Equals(fieldMapping.JiraField)) { return false; }
            
            return true;
        }

        /// <summary>
        /// Counterpart of GetJiraFieldsMapped that yields TFS field names through
        /// ShouldBeUsedForTFSWorkItem, also lazily.
        /// </summary>
        public static IEnumerable<string> GetTfsFieldsMapped(List<FieldMapping> fieldMappings, bool forCreate)
        {
            return fieldMappings.Where(fieldMapping => ShouldBeUsedForTFSWorkItem(fieldMapping, forCreate)).Select(fieldMapping => fieldMapping.TfsField);
        }

        /// <summary>
        /// Only bit 4 separates create from update here; there is no special case for creator or
        /// issue-type fields. Example: a direction of JiraToTfs plus bit 4 is used on create and
        /// skipped on update, and a direction lacking JiraToTfs is never used.
        /// </summary>
        public static bool ShouldBeUsedForTFSWorkItem(FieldMapping fieldMapping, bool forCreate)
        {
            if (!forCreate && (fieldMapping.MappingDirection & 4) != 0) { return false; }

            if ((fieldMapping.MappingDirection & MappingDirection.JiraToTfs) != 0) { return true; }

            return false;
        }

        /// <summary>
        /// Resolves the Jira issue type for a work item by mapping the value of the profile's
        /// work-item-type field through the issuetype mapping, or through its subtask-prefixed
        /// variant when subTaskType is set. Throws ArgumentException when no such mapping exists,
        /// and KeyNotFoundException when fieldsMeta lacks the field.
        /// </summary>
        public static JToken GetJiraIssueType(
            ITfsService tfsService,
            bool subTaskType,
            SynchronizationContext context,
            Dictionary<string, JiraFieldMeta> fieldsMeta,
            IItem wi,
            bool allowSpecialValues = false)
        {
            var fieldName = (subTaskType ? "###TFS4JIRA###.JIRA.subtask." : "") + "issuetype";
            var mapping = GetFieldMappingForJiraName(context.SynchronizationProfile.FieldMappings, fieldName);
            var jiraFieldMeta = fieldsMeta[fieldName];
            if (allowSpecialValues) {
                jiraFieldMeta.AllowedValues.Add("-skip-");
            }

            var tfsCurrentValue = wi.Fields[context.SynchronizationProfile.TfsWorkItemTypeField].ToString();
            return GetJiraMappedValueFor(
                context,
                tfsService,
                mapping,
                jiraFieldMeta,
                tfsCurrentValue,
                JiraValue.NULL_VALUE);
        }
            
        /// <summary>
        /// Maps a Jira issue's type back to a TFS work item type. The issue's subtask flag chooses
        /// two things: the TFS-side mapping name (the subtask-prefixed name or the profile's
        /// work-item-type field) and the matching Jira metadata key. The issuetype token is then
        /// converted with no current TFS value.
        /// </summary>
        public static string GetTfsIssueType(
            ITfsService tfsService,
            SynchronizationContext context,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            JToken issue, CancellationToken cancellationToken)
        {
            var subTaskType = issue["fields"]["issuetype"]["subtask"].Value<bool>();
            var fieldName = subTaskType ? "###TFS4JIRA###.JIRA.subtask.System.WorkItemType" : context.SynchronizationProfile.TfsWorkItemTypeField;

            var mapping = GetFieldMappingForTfsName(context.SynchronizationProfile.FieldMappings, fieldName);

            var jiraIssueTypeName = subTaskType ? "###TFS4JIRA###.JIRA.subtask.issuetype" : "issuetype";
            var jiraFieldMeta = jiraFieldsMeta[jiraIssueTypeName];
            var jiraValue = new JiraValue(issue["fields"]["issuetype"]);
            var tfsType = GetTfsMappedValueFor(context, tfsService, mapping, jiraFieldMeta, jiraValue, null, cancellationToken);

            return tfsType.ToString();
        }
            
        /// <summary>
        /// Produces the Jira value for one mapping from a work item. A TFS side literally named
        /// "defaultValue" returns the configured TfsDefaultValue as a plain JValue, with no
        /// casting. None is returned when the work item lacks the TFS field or no metadata exists
        /// for fieldName, which is distinct from Some holding a mapped value.
        /// </summary>
        public static Option<JToken> GetJiraFieldValueFromWorkItem(
            SynchronizationContext context,
            ITfsService tfsService,
            FieldMapping mapping,
            Dictionary<string, JiraFieldMeta> fieldsMeta,
            string fieldName,
            IItem wi,
            JiraValue currentJiraValue,
            bool noDefault = false)
        {
            if (mapping.TfsField.Equals("defaultValue"))
                return Option<JToken>.Some(new JValue(mapping.TfsDefaultValue));
            
            if (!wi.Fields.Contains(mapping.TfsField) || !fieldsMeta.ContainsKey(fieldName))
                return Option<JToken>.None;

            var jiraValue = GetJiraMappedValueFor(
                context,
                tfsService,
                mapping,
                fieldsMeta[fieldName],
                wi.Fields[mapping.TfsField],
                currentJiraValue,
                noDefault);
            return Option<JToken>.Some(jiraValue);
        }

        /// <summary>
        /// Looks the mapping up by Jira field name and takes the raw TFS value directly, so a
        /// missing mapping or missing metadata throws instead of returning None.
        /// </summary>
        public static JToken GetJiraFieldValue(
            SynchronizationContext context,
            ITfsService tfsService,
            List<FieldMapping> fieldMappings,
            Dictionary<string, JiraFieldMeta> fieldsMeta,
            string fieldName,
            object value,
            JiraValue currentJiraValue,
            bool noDefault = false)
        {
            var mapping = GetFieldMappingForJiraName(fieldMappings, fieldName);
            return GetJiraMappedValueFor(
                context,
                tfsService,
                mapping,
                fieldsMeta[fieldName],
                value,
                currentJiraValue,
                noDefault);
        }

        /// <summary>
        /// Produces the TFS value for one mapping from a Jira issue's JSON. Pseudo names for status
        /// and resolution are turned into real Jira field names, and any time-tracking field is
        /// read from the combined "timetracking" field. Metadata is still looked up under the
        /// mapping's own JiraField. The JiraValue pairs the raw field with its rendered form when
        /// the issue carries renderedFields.
        /// </summary>
        public static object GetTfsFieldValueFromIssue(
            SynchronizationContext context,
            ITfsService tfsService,
            FieldMapping mapping,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            JToken issue,
            object currentTfsValue,
            bool noDefault,
            CancellationToken cancellationToken)
        {
            var jiraField = ToJiraRealFieldName(mapping.JiraField);

            if (SyncProfileService.IsTimeTrackingField(jiraField))
            {
                jiraField = "timetracking";
            }

            // A Jira side named "defaultValue" returns the configured JiraDefaultValue without
            // reading the issue.
            if (jiraField.Equals("defaultValue"))
                return mapping.JiraDefaultValue;

            // Returns null when the metadata has no entry for the mapping's Jira field, before the
            // issue JSON is touched.
            if (!jiraFieldsMeta.ContainsKey(mapping.JiraField))
                return null;

            var jiraValue = new JiraValue(issue["fields"][jiraField], issue["renderedFields"]?[jiraField]);
            var tfsValue = GetTfsMappedValueFor(
                context,
                tfsService,
                mapping,
                jiraFieldsMeta[mapping.JiraField],
                jiraValue,
                currentTfsValue,
                cancellationToken,
                noDefault);

            // For TreePath fields, an empty mapped value falls back to the first segment of the
            // current path. Example: current "Project\Team\Sprint" with an empty result yields
            // "Project"; with no current value the result is null.
            if (mapping.TfsType.Equals("TreePath"))
            {
                if (tfsValue == null || tfsValue.ToString().Equals(""))
                {
                    if (currentTfsValue == null)
                    {
                        return null;
                    }

                    return currentTfsValue.ToString().Split('\\')[0];
                }
            }

            return tfsValue;
        }

        /// <summary>
        /// Looks the mapping up by TFS field name, preferring one flagged IsDefault, and returns
        /// null when no Jira metadata exists for that mapping's Jira field.
        /// </summary>
        public static object GetTfsFieldValue(
            SynchronizationContext context,
            ITfsService tfsService,
            List<FieldMapping> fieldMappings,
            Dictionary<string, JiraFieldMeta> jiraFieldsMeta,
            string fieldName, 
            JiraValue jiraValue,
            object currentTfsValue,
            bool noDefault,
            CancellationToken cancellationToken)
        {
            FieldMapping mapping = GetFieldMappingForTfsName(fieldMappings, fieldName);
            
            return jiraFieldsMeta.ContainsKey(mapping.JiraField)
                       ? GetTfsMappedValueFor(
                             context,
                             tfsService,
                             mapping,
                             jiraFieldsMeta[mapping.JiraField],
                             jiraValue,
                             currentTfsValue,
                             cancellationToken,
                             noDefault)
                       : null;
        }

        /// <summary>
        /// Converts the pseudo field names used by status and resolution mappings into the names
        /// Jira uses in issue JSON; any other name passes through unchanged.
        /// </summary>
        public static string ToJiraRealFieldName(string field)
        {
            if ("###TFS4JIRA###.JIRA.Status".Equals(field)) return "status";
            if ("###TFS4JIRA###.JIRA.Resolution".Equals(field)) return "resolution";
            return field;
        }

        /// <summary>
        /// Dispatches a TFS-to-Jira conversion on the mapping mode. Mode 3 uses the user-map
        /// transformer and mode 2 the value map. Modes 1, 4, 5 and 8 are cast to an
        /// IntermediateFieldValue and then to Jira form. Any other mode throws MappingException.
        /// currentJiraValue and noDefault are used only on the value-map path.
        /// </summary>
        private static JToken GetJiraMappedValueFor(
            SynchronizationContext context,
            ITfsService tfsService,
            FieldMapping mapping,
            JiraFieldMeta jiraFieldMeta,
            object tfsValue,
            JiraValue currentJiraValue,
            bool noDefault = false)
        {
            switch (mapping.MappingMode)
            {
                case 3:
                    var userMapTransformer = new UserMapTransformerFromTfsToJira(context.SynchronizationProfile, jiraFieldMeta);
                    return userMapTransformer.Transform(tfsValue);

                case 2:
                    return GetJiraMappedValueForTfsFieldFromValueMap(context, tfsService, mapping, jiraFieldMeta, tfsValue, currentJiraValue, noDefault);

                case 1:
                case 4:
                case 5:
                case 8:
                    IntermediateFieldValue intermediateFieldValue = DefaultTfsValueCaster.TfsValueToIntermediateValue(context, tfsService, tfsValue, mapping, jiraFieldMeta);
                    return DefaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, intermediateFieldValue, mapping, jiraFieldMeta, tfsService);

                default:
                    throw new MappingException("Mapping mode " + mapping.MappingMode + " not yet supported", mapping);
            }
        }

        /// <summary>
        /// Mirrors GetJiraMappedValueFor for Jira to TFS with the same mode dispatch; the
        /// cancellation token reaches only the intermediate-to-TFS caster.
        /// </summary>
        private static object GetTfsMappedValueFor(
            SynchronizationContext context,
            ITfsService tfsService,
            FieldMapping mapping,
            JiraFieldMeta jiraFieldMeta,
            JiraValue jiraValue,
            object currentTfsValue,
            CancellationToken cancellationToken,
            bool noDefault = false)
        {
            switch (mapping.MappingMode)
            {
                case 3:
                    var userMapTransformer = new UserMapTransformerFromJiraToTfs(context.SynchronizationProfile, jiraFieldMeta);
                    return userMapTransformer.Transform(jiraValue);

                case 2:
                    return GetTfsMappedValueForJiraFieldFromValueMap(context, tfsService, mapping, jiraFieldMeta, jiraValue, currentTfsValue, noDefault);

                case 1:
                case 4:
                case 5:
                case 8:
                    IntermediateFieldValue intermediateFieldValue = DefaultJiraValueCaster.JiraValueToIntermediateValue(context, tfsService, jiraValue, mapping, jiraFieldMeta);
                    return DefaultTfsValueCaster.IntermediateValueToTfsValue(context, intermediateFieldValue, tfsService, mapping, jiraFieldMeta, cancellationToken);

                default:
                    throw new MappingException("Mapping mode " + mapping.MappingMode + " not yet supported", mapping);
            }
        }

        /// <summary>
        /// Resolves a value map from TFS to Jira in a fixed order. Empty TFS input uses the TFS
        /// default, unless noDefault is set, or else an empty intermediate value. Otherwise the
        /// value map is searched, with the current Jira value choosing among duplicates. Unmatched
        /// values then return null under noDefault, then the default, then an empty string for
        /// single-segment TreePath values; anything else throws. A default of "-empty-" is sent as
        /// a null intermediate value.
        /// </summary>
        private static JToken GetJiraMappedValueForTfsFieldFromValueMap(
            SynchronizationContext context,
            ITfsService tfsService,
            FieldMapping mapping,
            JiraFieldMeta jiraFieldMeta,
            object tfsValue,
            JiraValue currentJiraValue,
            bool noDefault)
        {
            if (mapping.ValueMappings == null)
            {
                throw new MappingException("No value map available for mapping " + DescribeMapping(mapping), mapping);
            }

            // Null and empty-string TFS values are both treated as empty.
            if (tfsValue == null || string.IsNullOrEmpty(tfsValue.ToString()))
            {
                if (!noDefault && mapping.TfsDefaultValue != null)
                {
                    var defaultTfsValue = mapping.TfsDefaultValue == "-empty-"
                                              ? null
                                              : mapping.TfsDefaultValue;
                    Log.Debug($"TFS default value: {defaultTfsValue}");
                    return DefaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, new IntermediateFieldValue(defaultTfsValue), mapping, jiraFieldMeta, tfsService);
                }

                return DefaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, new IntermediateFieldValue(), mapping, jiraFieldMeta, tfsService);
            }

            // The current Jira value is reduced to its first intermediate string so it can be
            // compared with the JiraValue of duplicate mappings.
            var jiraCurrentValue =  DefaultJiraValueCaster.JiraValueToIntermediateValue(context, tfsService, currentJiraValue, mapping, jiraFieldMeta)
                                                          .Value
                                                          .FirstOrDefault();

            var valueMapping = GetValueMappingForTfsValue(mapping, tfsValue.ToString(), jiraCurrentValue);
            Log.Debug($"Value mappings to use: {valueMapping}");
            if (valueMapping != null)
            {
                return DefaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, new IntermediateFieldValue(valueMapping.JiraValue), mapping, jiraFieldMeta, tfsService);
            }

            if (noDefault)
            {
                return null;
            }

            if (mapping.TfsDefaultValue != null)
            {
                var defaultTfsValue = mapping.TfsDefaultValue == "-empty-"
                                          ? null
                                          : mapping.TfsDefaultValue;
                Log.Debug($"TFS default value: {defaultTfsValue}");
                return DefaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, new IntermediateFieldValue(defaultTfsValue), mapping, jiraFieldMeta, tfsService);
            }

            // Example: a TreePath value "Project" has one segment and maps to an empty Jira value,
            // while an unmapped "Project\Area" reaches the exception.
            if (mapping.TfsType.Equals("TreePath"))
            {
                if (tfsValue.ToString().Split('\\').Length.Equals(1))
                {
                    return DefaultJiraValueCaster.IntermediateValueToJiraValue(context.SyncProfile, new IntermediateFieldValue(""), mapping, jiraFieldMeta, tfsService);
                }
            }

            throw new MappingException("Cannot determine JIRA " + mapping.JiraField + " field value: mapping mode is set to Map Values, no JIRA value is mapped for TFS value '" + tfsValue + "' and no default value is selected. Add mapping for a given value, select default value or switch mapping type to Copy Values for (JIRA " + mapping.JiraField + " - TFS " + mapping.TfsField + ") field mapping.", mapping);
        }

        /// <summary>
        /// Resolves a value map from Jira to TFS. The Jira value is reduced to its first
        /// intermediate string, and the lookup is skipped when that is null. The current TFS value
        /// breaks ties between duplicate mappings. An unmatched value returns null under noDefault,
        /// else JiraDefaultValue ("-empty-" meaning null), else throws. A matched TfsValue is
        /// returned as-is without casting, and empty input has no separate default branch.
        /// </summary>
        private static object GetTfsMappedValueForJiraFieldFromValueMap(
            SynchronizationContext context,
            ITfsService tfsService,
            FieldMapping mapping,
            JiraFieldMeta jiraFieldMeta,
            JiraValue jiraValue,
            object currentTfsValue,
            bool noDefault)
        {
            if (mapping.ValueMappings == null)
            {
                throw new MappingException("No value map available for mapping " + DescribeMapping(mapping), mapping);
            }

            var jiraValueText = DefaultJiraValueCaster.JiraValueToIntermediateValue(context, tfsService, jiraValue, mapping, jiraFieldMeta)
                                                      .Value
                                                      .FirstOrDefault();

            if (jiraValueText != null)
            {
                var valueMapping = GetValueMappingForJiraValue(mapping, jiraValueText, currentTfsValue.NullableToString());
                if (valueMapping != null)
                {
                    return valueMapping.TfsValue;
                }
            }

            if (noDefault)
            {
                return null;
            }

            if (mapping.JiraDefaultValue != null)
            {
                return mapping.JiraDefaultValue == "-empty-"
                           ? null
                           : mapping.JiraDefaultValue;
            }

            throw new MappingException("Cannot determine TFS " + mapping.TfsField + " field value: mapping mode is set to Map Values, no TFS value is mapped for JIRA value '" + jiraValueText + "' and no default value is selected. Add mapping for a given value, select default value or switch mapping type to Copy Values for (JIRA " + mapping.JiraField + " - TFS " + mapping.TfsField + ") field mapping.", mapping);
        }

        /// <summary>
        /// Finds the value mapping for a TFS value by exact Equals comparison. One match wins
        /// outright. With several matches, the one whose JiraValue equals the current Jira value is
        /// preferred, then the first marked IsDefault, else null. No match also gives null.
        /// Example: entries A→X and A→Y (default) with current Jira "X" give A→X; with current "Z"
        /// they give A→Y.
        /// </summary>
        public static ValueMapping GetValueMappingForTfsValue(
            FieldMapping fieldMapping,
            string tfsValue,
            string currentJiraValue)
        {
            Log.Debug($"Get value mapping for TFS '{tfsValue}' and current JIRA value '{currentJiraValue}'");

            var matchingMappings = fieldMapping.ValueMappings.Where(valueMapping => valueMapping.TfsValue.Equals(tfsValue))
                                               .ToList();

            if (matchingMappings.Count == 1)
            {
                return matchingMappings[0];
            }

            if (matchingMappings.Count > 1)
            {
                var matchingJiraResult = matchingMappings.Find(valueMapping => valueMapping.JiraValue.Equals(currentJiraValue));

                return matchingJiraResult ?? matchingMappings.Find(valueMapping => valueMapping.IsDefault);
            }

            return null;
        }

        /// <summary>
        /// Applies the same selection rule with the roles swapped: it matches on JiraValue and
        /// breaks ties with the current TFS value.
        /// </summary>
        public static ValueMapping GetValueMappingForJiraValue(
            FieldMapping fieldMapping,
            string jiraValue,
            string currentTfsValue)
        {
            var matchingMappings = fieldMapping.ValueMappings.Where(valueMapping => valueMapping.JiraValue.Equals(jiraValue))
                                               .ToList();
            if (matchingMappings.Count == 1)
            {
                return matchingMappings[0];
            }

            if (matchingMappings.Count > 1)
            {
                var matchingTfsResult = matchingMappings.Find(valueMapping => valueMapping.TfsValue.Equals(currentTfsValue));
                return matchingTfsResult ?? matchingMappings.Find(valueMapping => valueMapping.IsDefault);
            }

            return null;
        }

        /// <summary>
        /// True when any mapping names the given Jira field; unlike the private lookups it never
        /// throws for a missing field.
        /// </summary>
        public static bool IsJiraFieldMapped(IEnumerable<FieldMapping> mappings, string jiraFieldName)
        {
            return mappings
                .Where(m => jiraFieldName.Equals(m.JiraField))
                .FirstOrDefault() != null;
        }

        /// <summary>
        /// Returns the first mapping in list order with this Jira field name, or throws
        /// ArgumentException when none has it.
        /// </summary>
        private static FieldMapping GetFieldMappingForJiraName(IEnumerable<FieldMapping> mappings, string name)
        {
            FieldMapping result = mappings
                .Where(m => name.Equals(m.JiraField))
                .FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("No JIRA mapping for field \"" + name + "\"");
            }
            return result;
        }

        /// <summary>
        /// Among mappings sharing a TFS field name, those with IsDefault true sort first; the sort
        /// is stable, so list order holds within each group.
        /// </summary>
        private static FieldMapping GetFieldMappingForTfsName(IEnumerable<FieldMapping> mappings, string name)
        {
            FieldMapping result = mappings
                .Where(m => name.Equals(m.TfsField))
                .OrderByDescending(m=>m.IsDefault)
                .FirstOrDefault();
            if (result == null)
            {
                throw new ArgumentException("No TFS mapping for field \"" + name + "\"");
            }
            return result;
        }

        /// <summary>
        /// Builds the label used in "No value map" errors, for example "#12 (JIRA: priority, TFS:
        /// Priority)".
        /// </summary>
        private static string DescribeMapping(FieldMapping mapping)
        {
            return "#" + mapping.Id + " (JIRA: " + mapping.JiraField + ", TFS: " + mapping.TfsField + ")";
        }

        /// <summary>
        /// Recovers the mapping carried by a MappingException; any other exception type, or null,
        /// yields null.
        /// </summary>
        public static FieldMapping GetFieldMappingFrom(Exception exception)
        {
            MappingException me = exception as MappingException;
            if (me != null)
            {
                return me.Mapping;
            }
            return null;
        }
    }
}
