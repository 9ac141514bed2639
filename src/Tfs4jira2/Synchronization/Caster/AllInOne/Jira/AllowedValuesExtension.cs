/*
 * Checks a string against the allowed values in a Jira field's metadata. AllowedValueConstraint
 * picks one of two AllowedValues checks. NoAllowedValues accepts any value. AllowedValuesPresent
 * compares the value with each allowed Value, ignoring case, and throws an Exception that names
 * the field and lists every allowed value when none match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using synchronizer.Extensions;
using synchronizer.Domain.Entity;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public static class AllowedValuesExtension
    {
        /// <summary>
        /// Only a null AllowedValues gives NoAllowedValues. An empty list gives
        /// AllowedValuesPresent, which then rejects every value.
        /// </summary>
        public static AllowedValues AllowedValueConstraint(this JiraFieldMeta fieldMeta)
        {
            if(fieldMeta.AllowedValues == null)
            {
                return new NoAllowedValues();
            }
            else
            {
                return new AllowedValuesPresent(fieldMeta);
            }
        }
    }

    public class AllowedValuesPresent : AllowedValues
    {
        private readonly IList<ValueWithLabel> allowedValues;

        private readonly string customFieldName;
        private readonly string fieldName;

        public AllowedValuesPresent(JiraFieldMeta fieldMeta)
        {
            if (fieldMeta.AllowedValues == null)
            {
                throw new ArgumentOutOfRangeException($"AllowedValues in fieldMeta for fliedName:{fieldMeta.Name} cannot be null!");
            }

            this.allowedValues = fieldMeta.AllowedValues;                        
            // The custom field name goes in parentheses after the field name in the error message,
            // or adds nothing when it is empty.
            customFieldName = string.IsNullOrEmpty(fieldMeta.CustomFieldName) ? "" : $"({fieldMeta.CustomFieldName})";
            fieldName = fieldMeta.Name;
        }

        public void Check(string value)
        {
            // Only Value is compared, not Label, so "HIGH" matches an allowed Value "High". A null
            // value matches only an allowed null Value.
            bool exists = allowedValues.ToList().Exists(valueWithLabel => String.Equals(valueWithLabel.Value, value, StringComparison.OrdinalIgnoreCase));
            if (!exists)
            {
                var actualValueString = $"'{value}'";
                if(value == null)
                {
                    actualValueString = "<null>";
                }
                if (value == "")
                {
                    actualValueString = "<empty>";
                }

                // A value whose Label equals its Value is shown once in quotes. Otherwise both
                // Label and Value are shown.
                string allowedValuesString = allowedValues.Select(allowedValue =>
                {
                    if(allowedValue.Value == null)
                    {
                        return "<null>";
                    }
                    if (allowedValue.Value == "")
                    {
                        return "<empty>";
                    }
                    if (allowedValue.Value == allowedValue.Label)
                    {
                        return $"'{allowedValue.Value}'";
                    }
                    return $"{{ Label: '{allowedValue.Label}', Value: '{allowedValue.Value}' }}";
                }).JoinStrings(", ");

                throw new Exception($"{actualValueString} is not amongst allowed values for field: {fieldName}{customFieldName}. Allowed values are: {allowedValuesString}");
            }
        }
    }

    public class NoAllowedValues : AllowedValues
    {
        /// <summary>
        /// Accepts every value, null and empty included.
        /// </summary>
        public void Check(string value)
        {
            //Noop
        }
    }
}
