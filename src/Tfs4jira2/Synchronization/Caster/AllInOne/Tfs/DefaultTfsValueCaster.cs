using System;
using System.Threading;
using log4net;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    /// <summary>
    /// Static entry point that selects a caster per TFS field and converts values in both
    /// directions; the TFS-side counterpart of DefaultJiraValueCaster.
    /// </summary>
    public static class DefaultTfsValueCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DefaultTfsValueCaster));

        private static readonly RichTextCasterFactory RichTextCasterFactory = new RichTextCasterFactory();

        public static IntermediateFieldValue TfsValueToIntermediateValue(SynchronizationContext context, ITfsService tfsService, object tfsValue, FieldMapping mapping, JiraFieldMeta jiraFieldMeta)
        {
            Log.Debug($"Mapping TFS value: '{tfsValue}' to intermediate value with mapping: '{mapping}'");
            return GetCaster(context, tfsService, mapping, jiraFieldMeta).TfsValueToIntermediateValue(tfsValue);
        }

        public static object IntermediateValueToTfsValue(SynchronizationContext context, IntermediateFieldValue value, ITfsService tfsService, FieldMapping mapping, JiraFieldMeta jiraFieldMeta, CancellationToken cancellationToken)
        {
            Log.Debug($"IntermediateValueToTfsValue value is {value}");
            var caster = GetCaster(context, tfsService, mapping, jiraFieldMeta);
            // Any caster failure is logged and rethrown as a MappingException that carries the
            // mapping, as on the Jira side.
            try
            {
                return caster.IntermediateValueToTfsValue(value, cancellationToken);
            }
            catch (MappingException)
            {
                throw;
            }
            catch (Exception e)
            {
                Log.Debug($"{context?.SyncProfile?.Name}: mapping exception for JIRA {mapping?.JiraField} field value to TFS {mapping?.TfsField}.", e);
                throw new MappingException($"Error mapping JIRA {mapping?.JiraField} field value to TFS {mapping?.TfsField} field value: {e.Message}", mapping);
            }
        }

        /// <summary>
        /// User fields in mapping modes 1 and 5 and the test steps field are checked first, as
        /// JiraCasterFactory does; then the TFS field type decides, and any other type is
        /// handled as a string.
        /// </summary>
        private static TfsCaster GetCaster(SynchronizationContext context, ITfsService tfsService, FieldMapping mapping, JiraFieldMeta jiraFieldMeta)
        {
            if (jiraFieldMeta != null && jiraFieldMeta.UserNameField && (mapping.MappingMode == 1 || mapping.MappingMode == 5))
            {
                return new TfsUserCaster(context, tfsService, mapping);
            }

            if (SyncProfileService.TfsTestStepsField.Equals(mapping.TfsField))
            {
                return new TfsStepsCaster();
            }

            switch ((mapping.TfsType ?? string.Empty).ToLowerInvariant())
            {
                case "html":
                    return RichTextCasterFactory.GetTfsHtmlFieldRichTextCaster();
                case "integer":
                    return new TfsNumberCaster(true);
                case "double":
                    return new TfsNumberCaster(false);
                case "datetime":
                    return new TfsDateTimeCaster();
                case "boolean":
                    return new TfsBooleanCaster();
                default:
                    return new TfsStringCaster(mapping, jiraFieldMeta);
            }
        }
    }
}
