using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.Services.WebApi;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    /// <summary>
    /// Copies text fields (String, PlainText, TreePath and any type without its own caster). A
    /// multi-value issue field is split from, and joined into, one TFS string with the mapping's
    /// list separator.
    /// </summary>
    public class TfsStringCaster : TfsCaster
    {
        private readonly FieldMapping mapping;
        private readonly JiraFieldMeta jiraFieldMeta;

        public TfsStringCaster(FieldMapping mapping, JiraFieldMeta jiraFieldMeta)
        {
            this.mapping = mapping;
            this.jiraFieldMeta = jiraFieldMeta;
        }

        private bool IsTags => SyncProfileService.TfsTagsField.Equals(mapping.TfsField);

        /// <summary>
        /// TFS tags are always separated by ";"; other fields use the mapping's separator, ", " by
        /// default.
        /// </summary>
        private string Separator => IsTags ? "; " : (string.IsNullOrEmpty(mapping.TfsListSeparator) ? ", " : mapping.TfsListSeparator);

        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            var str = ToText(tfsValue);
            if (string.IsNullOrEmpty(str))
            {
                return new IntermediateFieldValue();
            }

            if (jiraFieldMeta != null && jiraFieldMeta.IsArrayType)
            {
                // E.g. "a; b c" gives ["a", "b c"], or ["a", "b_c"] for tags, because issue
                // labels cannot hold spaces (the Jira caster turns "_" back into " ").
                var values = str.Split(new[] { Separator.Trim() }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(v => v.Trim())
                    .Where(v => v.Length > 0)
                    .Select(v => IsTags ? v.Replace(" ", "_") : v)
                    .ToList();
                return new IntermediateFieldValue(values);
            }

            return new IntermediateFieldValue(str);
        }

        /// <summary>
        /// An empty value gives null; several values are joined, e.g. ["a", "b"] gives "a; b" for
        /// tags.
        /// </summary>
        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            if (value.HasRawValue)
            {
                return value.RawValue;
            }

            if (value.Value == null || value.Value.Count == 0)
            {
                return null;
            }

            return string.Join(Separator, value.Value);
        }

        /// <summary>
        /// Identities give their display name, dates the universal sortable form and numbers the
        /// invariant culture form.
        /// </summary>
        internal static string ToText(object tfsValue)
        {
            switch (tfsValue)
            {
                case null:
                    return null;
                case IdentityRef identityRef:
                    return identityRef.DisplayName;
                case DateTime dateTime:
                    return dateTime.ToUniversalTime().ToString("u");
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return tfsValue.ToString();
            }
        }
    }
}
