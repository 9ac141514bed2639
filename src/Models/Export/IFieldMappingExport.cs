/*
 * The export shape of one field mapping: Jira and TFS field names, default values and types, a
 * list separator, an illegal-transition flag and nested value mappings.
 */
using System.Collections.Generic;
using synchronizer.Domain.Entity;

namespace synchronizer.Models.Export
{
    public interface IFieldMappingExport
    {
        string JiraField { get; }
        string TfsField { get; }
        string JiraDefaultValue { get; }
        string TfsDefaultValue { get; }
        string JiraType { get; }
        string JiraCustomFieldName { get; }
        string TfsType { get; }
        string TfsListSeparator { get; }
        /// <summary>
        /// Mapping mode and mapping direction are plain ints here rather than enums.
        /// </summary>
        int MappingMode { get; }
        int MappingDirection { get; }
        bool IgnoreIllegalStateTransitions { get; }
        List<ValueMapping> ValueMappings { get; }
    }
}
