/*
 * Builds the metadata the synchronizer needs for one mapped TFS field. It reads the field
 * definition through the REST work item tracking client and then attaches selectable values.
 * GetFieldMetadata opens one connection per call and passes it through GetFieldMeta and the
 * allowed-values step, so all requests share it and it is disposed when the call returns. The
 * steps run in a fixed order: fetch name, type and identity flag, add the default options, then
 * set AllowedValues from a source chosen by AllowedValuesSourceFactory and sort them.
 * IsTfsUserNameField reuses only the first step.
 */
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using synchronizer.Connectors.Tfs.Models.Sources;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources;

namespace synchronizer.Connectors.Tfs.Rest.Sources
{
    public class TfsRestFieldMetaSource : TfsFieldMetaSource
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsRestFieldMetaSource));

        private readonly SynchronizationProfile synchronizationProfile;
        private readonly TfsRestConnectionFactory tfsRestConnectionFactory;
        /// <summary>
        /// Taken from the profile's TfsProject once at construction; every field and allowed-values
        /// request is scoped to this project.
        /// </summary>
        private readonly string projectId;

        public TfsRestFieldMetaSource(SynchronizationProfile synchronizationProfile, TfsRestConnectionFactory tfsRestConnectionFactory)
        {
            this.synchronizationProfile = synchronizationProfile ?? throw new ArgumentNullException(nameof(synchronizationProfile));
            this.tfsRestConnectionFactory = tfsRestConnectionFactory ?? throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            projectId = synchronizationProfile.TfsProject;
        }

        public override TfsFieldMeta GetFieldMetadata(
            FieldMapping mapping,
            CancellationToken cancellationToken)
        {
            using (var safeVssConnection = tfsRestConnectionFactory.Create(synchronizationProfile.TfsCredentials))
            {
                // The definition must be fetched first because the default options and the choice
                // of allowed-values source both work on the returned TfsFieldMeta.
                var tfsFieldMeta = GetFieldMeta(safeVssConnection, mapping.TfsField, cancellationToken);
                AddDefaultOptionsToMeta(mapping, tfsFieldMeta);
                AddAllowedValuesToMeta(safeVssConnection, mapping, tfsFieldMeta, cancellationToken);
                return tfsFieldMeta;
            }
        }

        /// <summary>
        /// Blocks on the async client call with GetAwaiter().GetResult(), so a failure surfaces as
        /// the original exception rather than an AggregateException; it is logged at debug level
        /// and rethrown unchanged.
        /// </summary>
        private TfsFieldMeta GetFieldMeta(SafeVssConnection safeVssConnection, string fieldName, CancellationToken cancellationToken)
        {
            try
            {
                Log.Debug("trying to get meta for field: " + fieldName);

                // A mapping whose TfsField is the subtask work-item-type marker string is looked
                // up under the profile's TfsWorkItemTypeField instead; any other name is fetched
                // as given.
                var fieldNameToFetch = fieldName.Equals("###TFS4JIRA###.JIRA.subtask.System.WorkItemType") ? synchronizationProfile.TfsWorkItemTypeField : fieldName;

                var workItemField = safeVssConnection.GetClient<WorkItemTrackingHttpClient>().GetFieldAsync(
                    projectId,
                    fieldNameToFetch,
                    null,
                    cancellationToken).ConfigureAwait(false)
                    .GetAwaiter()
                    .GetResult();

                // Type is the client's field type rendered as text, and IsUserNameField mirrors
                // the field's IsIdentity flag.
                return new TfsFieldMeta
                {
                    Name = workItemField.Name,
                    Type = workItemField.Type.ToString(),
                    IsUserNameField = workItemField.IsIdentity
                };
            }
            catch (Exception ex)
            {
                Log.Debug(ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Opens its own connection and performs only the definition lookup, without default
        /// options or allowed values.
        /// </summary>
        public override bool IsTfsUserNameField(FieldMapping fieldMapping, CancellationToken cancellationToken)
        {
            using (var safeVssConnection = tfsRestConnectionFactory.Create(synchronizationProfile.TfsCredentials))
            {
                return GetFieldMeta(safeVssConnection, fieldMapping.TfsField, cancellationToken).IsUserNameField;
            }
        }

        private void AddAllowedValuesToMeta(SafeVssConnection safeVssConnection, FieldMapping mapping, TfsFieldMeta meta, CancellationToken cancellationToken)
        {
            // The list is stored first and sorted afterwards, so OrderAllowedValues works on the
            // values just fetched.
            meta.AllowedValues = GetAllowedValues(safeVssConnection, meta, mapping, cancellationToken);
            OrderAllowedValues(meta);
        }

        private IList<ValueWithLabel> GetAllowedValues(SafeVssConnection safeVssConnection, TfsFieldMeta meta, FieldMapping mapping,
            CancellationToken cancellationToken)
        {
            var allowedValues = AllowedValuesSourceFactory.GetAllowedValuesSource(meta, mapping, synchronizationProfile)
                .GetAllowedValues(safeVssConnection, projectId, mapping.TfsField, cancellationToken);

            // The do-nothing option is added only when the mapped field is the profile's
            // configured work item type field or the built-in System.WorkItemType; a mapping to
            // System.State, for example, gets no such option.
            if (synchronizationProfile.TfsWorkItemTypeField.Equals(mapping.TfsField) || "System.WorkItemType".Equals(mapping.TfsField))
            {
                AddDoNothingOption(meta);
            }

            // ToList materializes the source's values here, while the caller's connection is still
            // open.
            return allowedValues.ToList();
        }

        private void AddDefaultOptionsToMeta(FieldMapping mapping, TfsFieldMeta meta)
        {
            AddRaiseErrorOption(mapping.TfsField, meta);
            AddEmptyOption(mapping.TfsField, meta);
        }

        /// <summary>
        /// Sorts with ValueWithLabel's default ordering; a null list is left null rather than
        /// replaced with an empty one.
        /// </summary>
        private void OrderAllowedValues(TfsFieldMeta meta)
        {
            if (meta.AllowedValues != null)
            {
                meta.AllowedValues = meta.AllowedValues
                    .OrderBy(value => value)
                    .ToList();
            }
        }
    }
}
