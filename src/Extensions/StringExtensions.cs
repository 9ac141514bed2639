using System.Text.RegularExpressions;
using LanguageExt;

namespace synchronizer.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// The parsed number, or null when the text is not an integer.
        /// </summary>
        public static int? ToNullableInt32(this string value)
        {
            return int.TryParse(value, out var result) ? result : (int?) null;
        }

        /// <summary>
        /// At most maxLength characters of the text; null stays null.
        /// </summary>
        public static string Truncate(this string value, int maxLength)
        {
            return value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        /// <summary>
        /// Equal after trimming white space at both ends; two nulls are equal.
        /// </summary>
        public static bool EqualsTrim(this string value, string other)
        {
            return string.Equals(value?.Trim(), other?.Trim());
        }

        /// <summary>
        /// Regex.Replace of every match; null stays null.
        /// </summary>
        public static string RegexReplace(this string value, string pattern, string replacement)
        {
            return value == null ? null : Regex.Replace(value, pattern, replacement);
        }

        /// <summary>
        /// The text without its digits, cut to at most maxLength characters; null stays null.
        /// </summary>
        public static string RemoveDigits(this string value, int maxLength)
        {
            return value == null ? null : Regex.Replace(value, "[0-9]", string.Empty).Truncate(maxLength);
        }

        public static bool IsNotEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Some(value) for a non-empty text, None for null or "".
        /// </summary>
        public static Option<string> ToOptionIfNotEmpty(this string value)
        {
            return string.IsNullOrEmpty(value) ? Option<string>.None : Option<string>.Some(value);
        }
    }
}
