/*
 * The export shape of one filter: the field by name and id, the value to compare, the system it
 * targets and the operator.
 */
using synchronizer.Domain.Entity;

namespace synchronizer.Models.Export
{
    public interface ISynchronizationFilterExport
    {
        string FieldName { get; }
        string FieldId { get; }
        string FieldValue { get; }
        FilterType Type { get; }
        FilterOperator Operator { get; }
    }
}
