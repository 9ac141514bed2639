/*
 * Static entry point that converts single field values between JIRA JSON and the intermediate form
 * used during synchronization. Each call asks a shared JiraCasterFactory for a caster chosen from
 * the field metadata and the mapping, then hands the conversion to that caster. Failures during
 * the write conversion are rethrown as MappingException, which carries the mapping.
 */
using System;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Mapping;
using synchronizer.Services;
using log4net;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public class DefaultJiraValueCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultJiraValueCaster));

        /// <summary>
        /// One factory for the process, created when this type is first used, so its user provider
        /// is resolved from the dependency resolver only once.
        /// </summary>
        private static readonly JiraCasterFactory JiraCasterFactory = new JiraCasterFactory();

        public static IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, ITfsService tfsService, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta)
        {
            Log.Debug(string.Format("Mapping jira value: '{0}' to intermediate value with mapping: '{1}'", jiraValue, mapping));
            return JiraCasterFactory.GetFromJiraCaster(fieldMeta, mapping, tfsService).JiraValueToIntermediateValue(context, jiraValue, mapping, fieldMeta);
        }

        public static JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta, ITfsService tfsService)
        {
            Log.Debug(string.Format("IntermediateValueToJiraValue value is {0}", value));
            Log.DebugFormat("JiraFieldMeta.Name = '{0}', JiraFieldMeta.Type = '{1}'", fieldMeta.Name, fieldMeta.Type);
            var caster = JiraCasterFactory.GetToJiraCaster(fieldMeta, mapping, tfsService);
            // Only the conversion is guarded. An exception thrown while choosing the caster on the
            // line above reaches the caller unwrapped.
            try
            {
                return caster.IntermediateValueToJiraValue(syncProfile, value, mapping, fieldMeta);
            }
            catch (Exception e)
            {
                Log.Debug($"{syncProfile?.Name}: mapping exception for TFS {mapping?.TfsField} field value to JIRA {mapping?.JiraField}.   ", e);
                // The original message is copied into the new text because the full exception is
                // only logged at debug level.
                throw new MappingException($"Error mapping TFS {mapping?.TfsField} field value to JIRA {mapping?.JiraField} field value: {e.Message}", mapping);
            }
        }
    }
}
