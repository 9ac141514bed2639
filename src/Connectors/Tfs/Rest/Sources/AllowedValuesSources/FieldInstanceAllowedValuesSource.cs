/*
 * Lists the values a field allows across several work item types by asking the work item tracking
 * REST client once for each mapped type. The constructor keeps the mapped types and the allowed
 * values already known from the field meta. GetAllowedValues fetches one field instance per type
 * and throws when none came back. It then merges the instances' allowed values, drops any already
 * in the meta list, and removes duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Domain.Entity;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;

namespace synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class FieldInstanceAllowedValuesSource : IAllowedValuesSource
    {
        /// <summary>
        /// The TfsValue of each mapping is sent as the work item type name in the per-type field
        /// request.
        /// </summary>
        private readonly IEnumerable<ValueMapping> mappedTypes;
        /// <summary>
        /// Allowed values already known from the meta, which are filtered out of the result. A null
        /// meta list becomes an empty array, so Contains can be called without a null check.
        /// </summary>
        private readonly IList<ValueWithLabel> metaAllowevedValues;

        public FieldInstanceAllowedValuesSource(TfsFieldMeta meta, IEnumerable<ValueMapping> mappedTypes)
        {
            if (meta == null)
            {
                throw new ArgumentNullException(nameof(meta));
            }

            if (mappedTypes == null)
            {
                throw new ArgumentNullException(nameof(mappedTypes));
            }

            this.mappedTypes = mappedTypes;
            metaAllowevedValues = meta.AllowedValues ?? Array.Empty<ValueWithLabel>();
        }

        public IEnumerable<ValueWithLabel> GetAllowedValues(SafeVssConnection safeVssConnection, string projectId, string fieldName, CancellationToken cancellationToken)
        {
            var fieldInstances = GetFieldInstances(safeVssConnection, projectId, fieldName, cancellationToken).ToList();
            // Each mapped type adds exactly one entry, so the list is empty only when mappedTypes
            // is empty; the field is then reported as undefined.
            if (!fieldInstances.Any())
            {
                throw new FieldDefinitionNotExistException($"Field defenition for field {fieldName} was not found");
            }

            return GetAllowedValuesFromFieldInstances(fieldInstances);
        }

        private IEnumerable<WorkItemTypeFieldInstance> GetFieldInstances(SafeVssConnection safeVssConnection, string projectId, string fieldName, CancellationToken cancellationToken)
        {
            var httpClient = safeVssConnection.GetClient<WorkItemTrackingHttpClient>();
            var fieldInstances = new List<WorkItemTypeFieldInstance>();
            foreach (var type in mappedTypes)
            {
                // The async call is waited on synchronously, with ConfigureAwait(false) so the
                // continuation does not need the caller's synchronization context. Expanding
                // AllowedValues makes the returned instance carry its allowed-value list. If the
                // request for any type fails, its exception ends the loop.
                var field = httpClient.GetWorkItemTypeFieldAsync(projectId, type.TfsValue, fieldName, WorkItemTypeFieldsExpandLevel.AllowedValues, null, cancellationToken)
                                      .ConfigureAwait(false).GetAwaiter().GetResult();
                fieldInstances.Add(field);
            }

            return fieldInstances;
        }

        private IEnumerable<ValueWithLabel> GetAllowedValuesFromFieldInstances(IEnumerable<WorkItemTypeFieldInstance> workItemTypeFieldInstances)
        {
            var allowedValues = new List<ValueWithLabel>();
            foreach (var instance in workItemTypeFieldInstances)
            {
                // A type whose list is null or empty adds nothing.
                if (instance.AllowedValues != null && instance.AllowedValues.Length > 0)
                {
                    // Each value is converted to a string and cast to ValueWithLabel, and it is
                    // kept only when the meta list does not contain it by ValueWithLabel equality.
                    // For example, meta {High} with values {High, Low} adds only Low.
                    allowedValues.AddRange(instance.AllowedValues
                                                   .Cast<object>()
                                                   .Select(value => value.ToString())
                                                   .Where(value => !metaAllowevedValues.Contains((ValueWithLabel)value))
                                                   .Select(allowedValue => (ValueWithLabel)allowedValue));
                }
            }

            // Distinct collapses values repeated across types, so Low allowed by both Bug and Task
            // appears once. Like Contains above, it relies on ValueWithLabel equality.
            return allowedValues.Distinct();
        }
    }
}
