/*
 * Abstract base for TFS field metadata sources, with helpers that add special default-value
 * choices to a field's metadata. Each helper creates the AllowedDefaultValuesWithLabels list when
 * it is null and then adds a sentinel entry: raise error goes to the front, while do nothing and
 * empty value go to the end. With a fresh list, calling empty, then do nothing, then raise error
 * gives [-error-, -empty-, -skip-]. None of the helpers checks for an existing entry, so repeated
 * calls add duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using synchronizer.Domain.Entity;

namespace synchronizer.Connectors.Tfs.Models.Sources
{
    public abstract class TfsFieldMetaSource : ITfsFieldMetaSource
    {
        public abstract bool IsTfsUserNameField(FieldMapping fieldMapping, CancellationToken cancellationToken);
        public abstract TfsFieldMeta GetFieldMetadata(FieldMapping mapping, CancellationToken cancellationToken);

        protected void AddRaiseErrorOption(string tfsFieldName, TfsFieldMeta fieldMeta)
        {
            // One specific subtask work-item-type field gets no raise-error choice.
            if (new[] {"###TFS4JIRA###.JIRA.subtask.System.WorkItemType"}.Contains(tfsFieldName)) return;

            if (fieldMeta.AllowedDefaultValuesWithLabels == null)
            {
                fieldMeta.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
            }
            fieldMeta.AllowedDefaultValuesWithLabels.Insert(0, new ValueWithLabel
            {
                Value = "-error-",
                Label = "Raise error"
            });
        }

        protected void AddDoNothingOption(TfsFieldMeta meta)
        {
            if (meta.AllowedDefaultValuesWithLabels == null)
            {
                meta.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
            }
            meta.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel
            {
                Value = "-skip-",
                Label = "Do nothing"
            });
        }

        protected void AddEmptyOption(string tfsFieldName, TfsFieldMeta fieldMeta)
        {
            // Work item type and state fields get no empty-value choice.
            if (new[] {"System.WorkItemType", "System.State"}.Contains(tfsFieldName)) return;

            if (fieldMeta.AllowedDefaultValuesWithLabels == null)
            {
                fieldMeta.AllowedDefaultValuesWithLabels = new List<ValueWithLabel>();
            }
            fieldMeta.AllowedDefaultValuesWithLabels.Add(new ValueWithLabel
            {
                Value = "-empty-",
                Label = "Empty value"
            });
        }
    }
}
