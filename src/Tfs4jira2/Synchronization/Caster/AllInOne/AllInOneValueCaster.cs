/*
 * Converts field values between TFS work items and Jira issue payloads in both directions, for
 * creating and for updating. Each method asks FieldMapper for the fields mapped in the sync
 * profile and drops status, resolution and type fields. It then looks up a per-item mapping
 * through FieldMappingWithMeta and converts each value with FieldMapper, using the shared Jira
 * field metadata and TFS service. Jira time-tracking fields are merged into one "timetracking"
 * object, while logged time is returned through the out parameter. The update variants pass each
 * field's current value into the conversion, and FromJiraForUpdate assigns a TFS field only when
 * that value changes.
 */
using System.Collections.Generic;
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Mapping;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira;
using synchronizer.Tfs4jira2.Synchronization.Sources;
using System.Linq;
using System.Threading;
using static synchronizer.Services.JiraIssueTransitionerService;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne
{
    public class AllInOneValueCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AllInOneValueCaster));

        /// <summary>
        /// Jira field metadata handed unchanged to every FieldMapper conversion call made by this
        /// class.
        /// </summary>
        private readonly Dictionary<string, JiraFieldMeta> fieldsMetadata;

        private readonly ITfsService tfsService;

        private readonly FieldMappingWithMeta fieldMappingWithMeta;

        public AllInOneValueCaster(FieldMappingWithMeta fieldMappingWithMeta,
            Dictionary<string, JiraFieldMeta> fieldsMetadata, ITfsService tfsService)
        {
            this.fieldsMetadata = fieldsMetadata;
            this.tfsService = tfsService;
            this.fieldMappingWithMeta = fieldMappingWithMeta;
        }

        /// <summary>
        /// Builds the field set for a new Jira issue from a work item. tfsTimeSpent ends as the
        /// last positive logged time found, or 0 when none is found.
        /// </summary>
        public IssueUpdateData FromTFS(IItem wi, string issueType, out double tfsTimeSpent, SynchronizationContext context)
        {
            tfsTimeSpent = 0;

            IssueUpdateData newIssue = new IssueUpdateData();

            // Status, resolution, issue type and subtask issue type targets are removed before the
            // loop, so newIssue never receives them from this method.
            IList<string> jiraFields = FieldMapper.GetJiraFieldsMapped(context.SynchronizationProfile.FieldMappings, true)
                .Where(field => !"###TFS4JIRA###.JIRA.Status".Equals(field)
                                && !"###TFS4JIRA###.JIRA.Resolution".Equals(field)
                                && !"issuetype".Equals(field)
                                && !"###TFS4JIRA###.JIRA.subtask.issuetype".Equals(field))
                .ToList();

            foreach (var jiraField in jiraFields)
            {
                // The lookup depends on both the work item and the target issue type; None means
                // no mapping applies to this pair, and the field is left out.
                var mapping = fieldMappingWithMeta.MappingForJiraField(wi, issueType, jiraField);
                if (mapping.IsNone)
                {
                    continue;
                }

                // The update path reads a current value from the issue; here JiraValue.NULL_VALUE
                // is passed in its place.
                var jiraValue = FieldMapper.GetJiraFieldValueFromWorkItem(context, tfsService, mapping.ValueUnsafe(),
                    fieldsMetadata, jiraField, wi, JiraValue.NULL_VALUE, false);
                if (jiraValue.IsSome)
                {
                    if (SyncProfileService.IsTimeTrackingField(jiraField))
                    {
                        double timeSpent;
                        SetTimeTrackingData(jiraField, jiraValue.ValueUnsafe(), newIssue.fields, out timeSpent);
                        // A zero result keeps the earlier value, so a non-logged time-tracking
                        // field processed later cannot reset a logged time already found.
                        tfsTimeSpent = timeSpent > 0 ? timeSpent : tfsTimeSpent;
                    }
                    else
                    {
                        // The mapped key is used unchanged here, whereas the update path first
                        // converts it with ToJiraRealFieldName.
                        newIssue.fields[jiraField] = jiraValue.ValueUnsafe();
                    }
                }
            }

            return newIssue;
        }

        /// <summary>
        /// Builds update fields for an existing Jira issue. Each conversion receives the issue's
        /// current value for that field, and results are keyed by the real Jira field name.
        /// </summary>
        public IssueUpdateData FromTFSforUpdate(IItem wi, out double tfsTimeSpent, JToken currentJiraIssue, SynchronizationContext context)
        {
            tfsTimeSpent = 0;

            IEnumerable<string> jiraFields = FieldMapper.GetJiraFieldsMapped(context.SynchronizationProfile.FieldMappings, false);

            IssueUpdateData newIssue = new IssueUpdateData();
            foreach (var jiraField in jiraFields)
            {
                if (jiraField.Equals("issuetype")
                    || "###TFS4JIRA###.JIRA.Status".Equals(jiraField)
                    || "###TFS4JIRA###.JIRA.Resolution".Equals(jiraField))
                {
                    continue;
                }
                
                var mapping = fieldMappingWithMeta.MappingForJiraField(wi, currentJiraIssue, jiraField);
                if (mapping.IsNone)
                {
                    continue;
                }
                
                var jiraFieldName = FieldMapper.ToJiraRealFieldName(jiraField);
                // A field absent from the issue's "fields" object yields a null token, which is
                // wrapped as the current value.
                var currentJiraValue = currentJiraIssue["fields"][jiraFieldName];
                var jiraValue = FieldMapper.GetJiraFieldValueFromWorkItem(context, tfsService, mapping.ValueUnsafe(),
                    fieldsMetadata, jiraField, wi, new JiraValue(currentJiraValue), false);

                if (jiraValue.IsNone)
                {
                    continue;
                }
                
                if (SyncProfileService.IsTimeTrackingField(jiraField))
                {
                    double timeSpent;
                    SetTimeTrackingData(jiraField, jiraValue.ValueUnsafe(), newIssue.fields, out timeSpent);
                    tfsTimeSpent = timeSpent > 0 ? timeSpent : tfsTimeSpent;
                }
                else if (jiraValue.ValueUnsafe() is TfsIdentityCaster.NullJiraJtoken)
                {
                    newIssue.fields[jiraFieldName] = null;
                }
                else
                {
                    newIssue.fields[jiraFieldName] = jiraValue.ValueUnsafe();
                }
            }

            return newIssue;
        }

        /// <summary>
        /// Logged time is parsed and returned without touching dataFields. Any other time-tracking
        /// value has its first property appended to a shared "timetracking" object, which is
        /// created on first use. A value with no children is ignored, and the out value stays 0.
        /// </summary>
        private void SetTimeTrackingData(string field, JToken value, IssueUpdateFields dataFields, out double tfsTimeSpent)
        {
            tfsTimeSpent = 0;
            if (!value.HasValues)
            {
                return;
            }
            
            if ("timetrackinglogged".Equals(field))
            {
                // Takes the first property's value and strips trailing 'm' characters, so an
                // object whose first property holds "90m" gives 90. Text such as "2h" still fails
                // double.Parse with a FormatException.
                string timeSpentString = value.First.Value<JProperty>().First.Value<JValue>().ToString().TrimEnd('m');
                tfsTimeSpent = double.Parse(timeSpentString, System.Globalization.CultureInfo.InvariantCulture);
                return;
            }
            
            if (!dataFields.ContainsKey("timetracking"))
            {
                dataFields["timetracking"] = new JObject();
            }
            ((JObject)dataFields["timetracking"]).Add(value.First);
        }

        /// <summary>
        /// Fills a work item's fields from a Jira issue when creating. A null converted value is
        /// replaced by the field's default.
        /// </summary>
        public IItem FromJira(JToken jiraIssue, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            // Resolved reason, work item type and state are excluded here, so this method never
            // assigns them.
            IList<string> tfsFields = FieldMapper.GetTfsFieldsMapped(context.SyncProfile.FieldMappings, true)
                .Where(field => !"Microsoft.VSTS.Common.ResolvedReason".Equals(field)
                                && !"System.WorkItemType".Equals(field)
                                && !"System.State".Equals(field))
                .ToList();

            foreach (var tfsField in tfsFields)
            {
                // Mapped fields that this work item does not define are skipped before any
                // conversion is attempted.
                if (!workItem.Fields.Contains(tfsField)) continue;
                   
                var mapping = fieldMappingWithMeta.MappingForTfsField(workItem, jiraIssue, tfsField);
                if (mapping.IsNone)
                {
                    Log.Debug($"Skipping {tfsField} because mapping was not found");
                    continue;
                }

                var tfsValue = FieldMapper.GetTfsFieldValueFromIssue(context, tfsService, mapping.ValueUnsafe(), fieldsMetadata, jiraIssue, null, false, cancellationToken);

                workItem.Fields[tfsField] = tfsValue ?? workItem.Fields.DefaultValue(tfsField);
            }

            return workItem;
        }

        /// <summary>
        /// Applies Jira values to an existing work item. A field is assigned only when the
        /// converted value differs from the current one, and each change is logged at debug level.
        /// Unlike FromJira, a null result is written as null, not as the field's default.
        /// </summary>
        public IItem FromJiraForUpdate(JToken jiraIssue, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            List <KeyValuePair <string, object>> changedFields = new List<KeyValuePair<string, object>>();

            var mappedProfileFields = FieldMapper.GetTfsFieldsMapped(context.SyncProfile.FieldMappings, false);
            // Distinct stops a field that appears in several mappings from being converted and
            // compared more than once.
            foreach (var tfsField in mappedProfileFields.Distinct())
            {
                // The skip uses the profile's configured type field rather than a fixed name, and
                // it also skips state and resolved reason.
                if (!workItem.Fields.Contains(tfsField) 
                    || context.SynchronizationProfile.TfsWorkItemTypeField.Equals(tfsField)
                    || "System.State".Equals(tfsField)
                    || "Microsoft.VSTS.Common.ResolvedReason".Equals(tfsField))
                    continue;

                var mapping = fieldMappingWithMeta.MappingForTfsField(workItem, jiraIssue, tfsField);
                if (mapping.IsNone)
                {
                    Log.Debug($"Skipping {tfsField} because mapping was not found");
                    continue;
                }
                    
                var currentTfsValue = workItem.Fields[tfsField];
                var tfsValue = FieldMapper.GetTfsFieldValueFromIssue(context, tfsService, mapping.ValueUnsafe(), fieldsMetadata, jiraIssue, currentTfsValue, false, cancellationToken);
                // object.Equals treats two nulls as equal and avoids calling Equals on a null
                // current value.
                if (!object.Equals(currentTfsValue, tfsValue))
                {
                    workItem.Fields[tfsField] = tfsValue;
                    changedFields.Add(new KeyValuePair<string, object>(tfsField, tfsValue));
                }
            }

            Log.Debug($"TFS work item #{workItem.Id} fields to update from JIRA issue {jiraIssue["key"]}:");
            foreach (var tfsField in changedFields)
            {
                Log.Debug($"\t{tfsField.Key}: {tfsField.Value}");
            }

            return workItem;
        }
    }
}
