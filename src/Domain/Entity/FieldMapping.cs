using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using synchronizer.Models.Export;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Entity Framework entity for one Jira field to TFS field mapping of a sync profile, with its
    /// value mappings. MappingMode and MappingDirection are stored as ints:
    /// MappingMode 1 copies the value, 2 maps values through ValueMappings, 3 maps users through
    /// the user mapping configuration, 5 copies a user's display name;
    /// MappingDirection bit 1 writes to Jira, bit 2 writes to TFS and bit 4 limits the mapping to
    /// item creation.
    /// </summary>
    [ExportAs(typeof(IFieldMappingExport))]
    public class FieldMapping : IFieldMappingExport
    {
        /// <summary>
        /// Named MappingMode values used by the user mapping migration.
        /// </summary>
        public static class FieldValueMappingMode
        {
            public const int BY_MAPPING_VALUES = 2;
            public const int BY_USER_MAPPING = 3;
        }

        private const string DefaultValueField = "defaultValue";
        private const string JiraIssueTypeField = "issuetype";
        private const string JiraIssueTypeSubtaskField = "###TFS4JIRA###.JIRA.subtask.issuetype";
        private const string JiraAssigneeField = "assignee";
        private const string JiraReporterField = "reporter";
        private const string JiraUserFieldType = "user";
        private const string JiraStringFieldType = "string";
        private const string TfsWorkItemTypeField = "System.WorkItemType";
        private const string TfsWorkItemTypeSubtaskField = "###TFS4JIRA###.JIRA.subtask.System.WorkItemType";
        private const string TfsCreatedByField = "System.CreatedBy";
        private const string TfsTreePathFieldType = "TreePath";
        private const string TfsHtmlFieldType = "Html";
        private const string TfsPlainTextFieldType = "PlainText";

        /// <summary>
        /// TFS fields the server fills itself; a mapping never writes them.
        /// </summary>
        private static readonly string[] TfsReadOnlyFields =
        {
            "System.Id", "System.Rev", "System.CreatedDate", "System.ChangedDate", "System.ChangedBy",
            "System.AuthorizedDate", "System.RevisedDate", "System.TeamProject"
        };

        /// <summary>
        /// Jira fields Jira fills itself; a mapping never writes them.
        /// </summary>
        private static readonly string[] JiraReadOnlyFields =
        {
            "created", "updated", "creator", "resolutiondate", "lastViewed", "timetrackinglogged"
        };

        private static readonly string[] UserDefaultSpecialValues = { "-empty-", "-error-" };

        public int Id { get; set; }

        [MaxLength(500)]
        public string JiraField { get; set; }

        [MaxLength(500)]
        public string TfsField { get; set; }

        [MaxLength(4000)]
        public string JiraDefaultValue { get; set; }

        [MaxLength(4000)]
        public string TfsDefaultValue { get; set; }

        [MaxLength(255)]
        public string JiraType { get; set; }

        [MaxLength(500)]
        public string JiraCustomFieldName { get; set; }

        [MaxLength(255)]
        public string TfsType { get; set; }

        [MaxLength(10)]
        public string TfsListSeparator { get; set; }

        public int MappingMode { get; set; }

        public int MappingDirection { get; set; }

        public bool IgnoreIllegalStateTransitions { get; set; }

        public bool IsDefault { get; set; }

        public virtual List<ValueMapping> ValueMappings { get; set; }

        /// <summary>
        /// A new mapping copies values in both directions until the caller narrows it.
        /// </summary>
        public FieldMapping()
        {
            ValueMappings = new List<ValueMapping>();
            MappingMode = 1;
            MappingDirection = 3;
        }

        /// <summary>
        /// Copies every stored setting of that mapping under the given id; value mappings are not
        /// copied, the list starts empty.
        /// </summary>
        public FieldMapping(int id, FieldMapping that)
            : this()
        {
            Id = id;
            JiraField = that.JiraField;
            TfsField = that.TfsField;
            JiraDefaultValue = that.JiraDefaultValue;
            TfsDefaultValue = that.TfsDefaultValue;
            JiraType = that.JiraType;
            JiraCustomFieldName = that.JiraCustomFieldName;
            TfsType = that.TfsType;
            TfsListSeparator = that.TfsListSeparator;
            MappingMode = that.MappingMode;
            MappingDirection = that.MappingDirection;
            IgnoreIllegalStateTransitions = that.IgnoreIllegalStateTransitions;
            IsDefault = that.IsDefault;
        }

        [NotMapped]
        public bool IsIssueTypeMapping => JiraIssueTypeField.Equals(JiraField);

        [NotMapped]
        public bool IsIssueSubtaskMapping => JiraIssueTypeSubtaskField.Equals(JiraField);

        [NotMapped]
        public bool IsWorkItemTypeMapping => TfsWorkItemTypeField.Equals(TfsField);

        [NotMapped]
        public bool IsWorkItemSubtaskMapping => TfsWorkItemTypeSubtaskField.Equals(TfsField);

        [NotMapped]
        public bool IsTreePathMapping => TfsTreePathFieldType.Equals(TfsType);

        [NotMapped]
        public bool IsTextMapping => JiraStringFieldType.Equals(JiraType) && TfsPlainTextFieldType.Equals(TfsType);

        [NotMapped]
        public bool IsHtmlMapping => JiraStringFieldType.Equals(JiraType) && TfsHtmlFieldType.Equals(TfsType);

        [NotMapped]
        public bool IsJiraFieldUserField => JiraUserFieldType.Equals(JiraType);

        [NotMapped]
        public bool IsUsingMappingValuesMode => MappingMode == FieldValueMappingMode.BY_MAPPING_VALUES;

        [NotMapped]
        public bool IsAssigneeMappingWithValueMapMode => JiraAssigneeField.Equals(JiraField) && IsUsingMappingValuesMode;

        /// <summary>
        /// True for the user special values "-empty-" and "-error-".
        /// </summary>
        [NotMapped]
        public bool IsTfsDefaultSpecialValue => System.Array.IndexOf(UserDefaultSpecialValues, TfsDefaultValue) >= 0;

        /// <summary>
        /// Both sides hold users: a Jira user field and a TFS identity field.
        /// </summary>
        public bool IsUserMapping(JiraFieldMeta jiraFieldMeta, TfsFieldMeta tfsFieldMeta)
        {
            return jiraFieldMeta != null && tfsFieldMeta != null && jiraFieldMeta.UserNameField && tfsFieldMeta.IsUserNameField;
        }

        /// <summary>
        /// False for the "defaultValue" placeholder and for fields the TFS server fills itself.
        /// </summary>
        public bool IsMappableToTfs()
        {
            return !DefaultValueField.Equals(TfsField) && System.Array.IndexOf(TfsReadOnlyFields, TfsField) < 0;
        }

        /// <summary>
        /// False for the "defaultValue" placeholder, for fields without Jira metadata and for fields
        /// Jira fills itself.
        /// </summary>
        public bool IsMappableToJira(JiraFieldMeta jiraFieldMeta)
        {
            return jiraFieldMeta != null && !DefaultValueField.Equals(JiraField) && System.Array.IndexOf(JiraReadOnlyFields, JiraField) < 0;
        }

        /// <summary>
        /// Reporter / creator and the subtask type mappings are applied only when an item is
        /// created.
        /// </summary>
        public bool IsMappableOnlyOnCreate(JiraFieldMeta jiraFieldMeta)
        {
            return JiraReporterField.Equals(JiraField) || TfsCreatedByField.Equals(TfsField)
                   || IsIssueSubtaskMapping || IsWorkItemSubtaskMapping;
        }
    }
}
