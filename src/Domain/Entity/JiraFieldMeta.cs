using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Metadata of one Jira field: its schema type, how its value is read from a compound JSON
    /// value, and the allowed values when the field has a fixed list (null otherwise).
    /// </summary>
    public class JiraFieldMeta
    {
        private const string UserFieldType = "user";
        private const string ArrayFieldType = "array";
        private const string SprintCustomFieldName = "com.pyxis.greenhopper.jira:gh-sprint";
        private const string EpicLinkCustomFieldName = "com.pyxis.greenhopper.jira:gh-epic-link";
        private const string EpicNameCustomFieldName = "com.pyxis.greenhopper.jira:gh-epic-label";

        public string Name { get; set; }

        /// <summary>
        /// The Jira schema type, e.g. "string", "user", "array", "number".
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Item type of an "array" field; null for other types.
        /// </summary>
        public string ArrayItemsType { get; set; }

        /// <summary>
        /// The custom field type key for custom fields; null for system fields.
        /// </summary>
        public string CustomFieldName { get; set; }

        public IList<ValueWithLabel> AllowedValues { get; set; }

        public IList<ValueWithLabel> AllowedDefaultValuesWithLabels { get; set; }

        public bool HasCompoundValue { get; set; }

        public string CompoundValueAttributeName { get; set; }

        public bool HasChildValue { get; set; }

        public string ChildValueAttributeName { get; set; }

        public bool IsTimeTracking { get; set; }

        public bool IsArrayType => ArrayFieldType.Equals(Type);

        public bool UserNameField => UserFieldType.Equals(Type);

        public bool IsSprintField => SprintCustomFieldName.Equals(CustomFieldName);

        public bool IsEpicLinkField => EpicLinkCustomFieldName.Equals(CustomFieldName);

        public bool IsEpicNameField => EpicNameCustomFieldName.Equals(CustomFieldName);

        /// <summary>
        /// Deep copy: the lists are copied, so changing the copy's allowed values leaves this
        /// instance unchanged.
        /// </summary>
        public JiraFieldMeta Clone()
        {
            var clone = (JiraFieldMeta)MemberwiseClone();
            clone.AllowedValues = CopyOf(AllowedValues);
            clone.AllowedDefaultValuesWithLabels = CopyOf(AllowedDefaultValuesWithLabels);
            return clone;
        }

        private static IList<ValueWithLabel> CopyOf(IList<ValueWithLabel> values)
        {
            if (values == null)
            {
                return null;
            }
            var cloneable = values as ICloneable;
            if (cloneable != null)
            {
                return (IList<ValueWithLabel>)cloneable.Clone();
            }
            return values.Select(value => value == null ? null : new ValueWithLabel(value.Value, value.Label, value.Group)).ToList();
        }
    }
}
