using System;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// One allowed value of a field with the text shown for it. Two instances are equal when their
    /// values are equal, so lists of them can be searched with a plain string. Sorting is by
    /// label.
    /// </summary>
    public class ValueWithLabel : IComparable<ValueWithLabel>
    {
        public string Value { get; set; }

        public string Label { get; set; }

        /// <summary>
        /// Optional grouping shown next to the label, e.g. the board a sprint belongs to.
        /// </summary>
        public string Group { get; set; }

        public ValueWithLabel()
        {
        }

        /// <summary>
        /// The value is also used as its label.
        /// </summary>
        public ValueWithLabel(string value)
            : this(value, value)
        {
        }

        public ValueWithLabel(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public ValueWithLabel(string value, string label, string group)
            : this(value, label)
        {
            Group = group;
        }

        public static implicit operator ValueWithLabel(string value)
        {
            return value == null ? null : new ValueWithLabel(value);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ValueWithLabel;
            return other != null && string.Equals(Value, other.Value);
        }

        public override int GetHashCode()
        {
            return Value == null ? 0 : Value.GetHashCode();
        }

        public int CompareTo(ValueWithLabel other)
        {
            if (other == null)
            {
                return 1;
            }
            return string.Compare(Label, other.Label, StringComparison.CurrentCulture);
        }

        public override string ToString()
        {
            return Value;
        }
    }
}
