/*
 * Holds a work item's field values keyed by reference name, alongside the field definitions of its
 * work item type fetched from TFS. Fetch loads those definitions, including allowed values, and
 * indexes each one under both its display name and its reference name, so callers can use either.
 * The indexer and the definition queries first map the given name to a definition, then use its
 * reference name to reach the values dictionary. All of them need Fetch to have run first. Values
 * either start empty, for a new item, or come from an existing item's dictionary.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static LanguageExt.ObjectExt;

namespace synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestFields : IFetchableFields
    {
        /// <summary>
        /// Keyed by reference name. The second constructor keeps the caller's dictionary itself, so
        /// writes through the indexer change that dictionary.
        /// </summary>
        private readonly IDictionary<string, object> fields;
        private readonly string projectId;
        private readonly string typeName;
        private readonly SafeVssConnection safeVssConnection;

        /// <summary>
        /// Null until Fetch runs; afterwards each definition appears under its name and under its
        /// reference name.
        /// </summary>
        private IDictionary<string, WorkItemTypeFieldInstance> workItemTypeFields;
        /// <summary>
        /// Both accessors throw KeyNotFoundException for a name with no definition. The getter
        /// returns an empty string for a defined field that has no stored value.
        /// </summary>
        public object this[string fieldName]
        {
            get => GetFieldValueByName(fieldName);
            set => SetFieldValue(fieldName, value);
        }

        public TfsRestFields(string projectId, string typeName, SafeVssConnection safeVssConnection)
        {
            if (safeVssConnection == null)
            {
                throw new ArgumentNullException(nameof(safeVssConnection));
            }
            fields = new Dictionary<string, object>();
            this.projectId = projectId;
            this.typeName = typeName;
            this.safeVssConnection = safeVssConnection;
        }

        public TfsRestFields(IDictionary<string, object> fields, SafeVssConnection safeVssConnection)
        {
            if (fields == null)
            {
                throw new ArgumentNullException(nameof(fields));
            }
            if (safeVssConnection == null)
            {
                throw new ArgumentNullException(nameof(safeVssConnection));
            }
            this.fields = fields;
            this.safeVssConnection = safeVssConnection;
            
            // The project and type are read from the values, so the dictionary must contain both
            // keys; a missing key throws KeyNotFoundException.
            projectId = fields["System.TeamProject"].ToString();
            typeName = fields["System.WorkItemType"].ToString();
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            WorkItemTrackingHttpClient workItemHttpClient = safeVssConnection.GetClient<WorkItemTrackingHttpClient>();
            var workItemTypeFieldInstances = await workItemHttpClient
                .GetWorkItemTypeFieldsAsync(projectId, typeName, WorkItemTypeFieldsExpandLevel.AllowedValues, cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Each call replaces the earlier definitions rather than merging with them.
            workItemTypeFields = FillItemTypeFieldsDictionary(workItemTypeFieldInstances);
        }

        /// <summary>
        /// Throws FetchWasNotInvokedException before Fetch, and FieldDefinitionNotExistException
        /// for a name with no definition. The same holds for ReferenceName, DefaultValue and
        /// HasAllowedValues.
        /// </summary>
        public bool AllowedValuesContain(string fieldName, string fieldValue) =>
            ProvideWorkItemTypeFieldInstanceByName(fieldName).AllowedValues.Contains(fieldValue);

        public bool Contains(string fieldName)
        {
            ThrowIfFetchWasNotInvoked();
            return workItemTypeFields.ContainsKey(fieldName);
        }

        public string ReferenceName(string fieldName)
            => ProvideWorkItemTypeFieldInstanceByName(fieldName).ReferenceName;

        public object DefaultValue(string fieldName)
            => ProvideWorkItemTypeFieldInstanceByName(fieldName).DefaultValue;

        /// <summary>
        /// A field whose AllowedValues array is empty returns false.
        /// </summary>
        public bool HasAllowedValues(string fieldName) 
            => ProvideWorkItemTypeFieldInstanceByName(fieldName).AllowedValues.Length > 0;

        private WorkItemTypeFieldInstance ProvideWorkItemTypeFieldInstanceByName(string fieldName)
        {
            ThrowIfFetchWasNotInvoked();

            // On a miss, TryGetValue leaves the out value null, and the check below turns that
            // into FieldDefinitionNotExistException.
            workItemTypeFields.TryGetValue(fieldName, out var workItemTypeFieldInstance);
            if (workItemTypeFieldInstance == null)
            {
                throw new FieldDefinitionNotExistException($"Field named '{fieldName}' does not exist.");
            }

            return workItemTypeFieldInstance;
        }

        private object GetFieldValueByName(string fieldName)
        {
            if (!workItemTypeFields.ContainsKey(fieldName))
            {
                throw new KeyNotFoundException($"Field {fieldName} was not found among WorkItem fields");
            }

            // Example: if "Title" maps to a definition with reference name System.Title, this
            // reads fields["System.Title"]. If that key is absent, the result is an empty string,
            // not null.
            return fields.TryGetValue(workItemTypeFields[fieldName].ReferenceName, out object value) ? value : string.Empty;
        }

        private void SetFieldValue(string fieldName, object value)
        {
            if (!workItemTypeFields.ContainsKey(fieldName))
            {
                throw new KeyNotFoundException($"Field {fieldName} was not found among WorkItem fields");
            }

            // Writes under the reference name even when the caller used the display name, so both
            // spellings reach the same entry.
            fields[workItemTypeFields[fieldName].ReferenceName] = value;
        }

        private void ThrowIfFetchWasNotInvoked()
        {
            if (workItemTypeFields.IsNull())
            {
                throw new FetchWasNotInvokedException(nameof(TfsRestFields));
            }
        }

        /// <summary>
        /// Each definition is indexed twice. When two keys collide, the first definition in the
        /// list keeps the key. When a field's Name equals its own ReferenceName, the second Add is
        /// skipped.
        /// </summary>
        private Dictionary<string, WorkItemTypeFieldInstance> FillItemTypeFieldsDictionary(
            List<WorkItemTypeFieldInstance> workItemTypeFieldInstances)
        {
            var dictionary = new Dictionary<string, WorkItemTypeFieldInstance>();

            foreach (var workItemTypeFieldInstance in workItemTypeFieldInstances)
            {
                if (!dictionary.ContainsKey(workItemTypeFieldInstance.Name))
                {
                    dictionary.Add(workItemTypeFieldInstance.Name, workItemTypeFieldInstance);
                }

                if (!dictionary.ContainsKey(workItemTypeFieldInstance.ReferenceName))
                {
                    dictionary.Add(workItemTypeFieldInstance.ReferenceName, workItemTypeFieldInstance);
                }
            }

            return dictionary;
        }
    }
}
