/*
 * Holds one field's value as it passes between TFS and Jira: a list of strings, a raw string, an
 * optional HTML-rendered form and, for user fields, a TfsUserIdentity. Each constructor fills a
 * different subset of these. HasRawValue records whether a raw string was supplied rather than
 * defaulted to empty. Equality compares the list as a sequence, the raw string and the flag, and
 * falls back to comparing identities when the other value carries no list. The hash is computed
 * from the list contents, the raw string and the flag.
 */
using System.Collections.Generic;
using System.Linq;
using LanguageExt;
using synchronizer.Models.Tfs;

namespace synchronizer.Tfs4jira2.Synchronization.Model
{
    public class IntermediateFieldValue
    {
        public List<string> Value { get; private set; }
        public string RawValue { get; private set; }
        public Option<string> HtmlRenderedValue { get; private set; }
        public bool HasRawValue { get; private set; }
        public TfsUserIdentity TfsUserIdentity { get; private set; }

        public IntermediateFieldValue()
        {
            Value = new List<string>();
            RawValue = "";
            HasRawValue = false;
        }

        /// <summary>
        /// Shared instance from the parameterless constructor: an empty list, an empty raw string
        /// and no raw value.
        /// </summary>
        public static IntermediateFieldValue Empty { get; } = new IntermediateFieldValue();

        /// <summary>
        /// Only the identity is set here, so Value and RawValue stay null; Equals handles that case
        /// by comparing identities.
        /// </summary>
        public IntermediateFieldValue(TfsUserIdentity tfsUserIdentity)
        {
            TfsUserIdentity = tfsUserIdentity;
        }

        /// <summary>
        /// The string becomes both the single list element and the raw value, so HasRawValue is
        /// true even when rawValue is empty.
        /// </summary>
        public IntermediateFieldValue(string rawValue)
        {
            Value = new List<string>() { rawValue };
            RawValue = rawValue;
            HasRawValue = true;
        }

        public IntermediateFieldValue(List<string> value)
        {
            Value = value;
            RawValue = "";
            HasRawValue = false;
        }
        
        /// <summary>
        /// The object initializer runs after the parameterless constructor, so RawValue stays empty
        /// while Value and the rendered HTML are replaced.
        /// </summary>
        public static IntermediateFieldValue IntermediateFieldValueWithRendered(List<string> value, Option<string> renderedvalue)
        {
            return new IntermediateFieldValue()
            {
                Value = value,
                HtmlRenderedValue = renderedvalue,
                HasRawValue = false
            };
        }

        public IntermediateFieldValue(List<string> value, string rawValue)
        {
            Value = value;
            RawValue = rawValue;
            HasRawValue = true;
        }

        public override string ToString()
        {
            // A null list prints as empty brackets; for example, list a, b with raw x gives
            // IntermediateFieldValue([a, b], x).
            return "IntermediateFieldValue([" + string.Join(", ", Value != null ? Value.ToArray() : new string[0]) + "], " + RawValue + ")";
        }
        
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // A null Value on the other side means identity comparison only; a null Value on this
            // side with a non-null other is not equal.
            if (!(obj is IntermediateFieldValue other))
            {
                return false;
            }
            if (other.Value == null)
            {
                return Equals(TfsUserIdentity, other.TfsUserIdentity);
            }
            if (Value == null)
            {
                return false;
            }
            // A null raw string on the other side counts as empty before the ordinal string
            // comparison.
            var otherRawValue = other.RawValue == null ? "" : other.RawValue;
            
            if (Value.SequenceEqual(other.Value) && RawValue.Equals(otherRawValue))
            {
                // When the list and raw string match, the flag still decides: new("") and new(List
                // { "" }) both hold [""] and "", but only the first has HasRawValue true, so they
                // are unequal.
                return HasRawValue.Equals(other.HasRawValue);
            }
            return false;

        }

        /// <summary>
        /// The list hash goes by content, matching the sequence comparison in Equals.
        /// </summary>
        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-add wrap on overflow instead of throwing; a null
            // list, element or raw string contributes 0.
            return unchecked((Value?.Aggregate(17, (h, s) => h * 31 + (s?.GetHashCode() ?? 0)) ?? 0) ^ (RawValue?.GetHashCode() ?? 0) ^ HasRawValue.GetHashCode());
        }
    }
}
