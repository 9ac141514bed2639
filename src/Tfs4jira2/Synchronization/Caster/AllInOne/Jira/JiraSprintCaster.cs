/*
 * Passes sprint fields to the sprint-specific conversion in both directions and rejects any field
 * that is not flagged as a sprint field. The factory only returns this caster when IsSprintField
 * is true, so the else branches are reached only when the caster is used directly.
 */
using System;
using Newtonsoft.Json.Linq;
using log4net;
using synchronizer.Mapping;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;
using static synchronizer.Services.JiraSprintsService;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class JiraSprintCaster : JiraCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultJiraValueCaster));

        public IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (fieldMeta.IsSprintField)
            {
                var sprintValueCaster = new SprintValueCaster();
                // Reading works on the raw JSON token, not on a list of extracted strings.
                return sprintValueCaster.JiraValueToIntermediateValue(jiraValue.Value, mapping, fieldMeta);
            }
            else
            {
                throw new MappingException("This is not a sprint field, wrong mapping configured?", mapping);
            }
        }

        public JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            if (fieldMeta.IsSprintField)
            {
                // Mapping mode 2 limits the write to active sprints. Every other mode, including
                // 1, uses all sprints.
                var jiraValueType = (mapping.MappingMode == 2 ? JiraSprintFieldValue.Type.ACTIVE_SPRINTS : JiraSprintFieldValue.Type.ALL_SPRINTS);
                // The write takes RawValue rather than the Value list, trimmed of surrounding
                // whitespace.
                return new JiraSprintFieldValue(value.RawValue.NullableToString().Trim(), jiraValueType);
            }
            else
            {
                throw new MappingException("This is not a sprint field, wrong mapping configured?", mapping);
            }
        }
    }
}
