using System;
using System.Net;
using System.Text.RegularExpressions;

namespace synchronizer.Helpers
{
    public static class StringHelpers
    {
        private static readonly Regex HtmlTagRegex = new Regex("<[^>]*>", RegexOptions.Compiled);

        /// <summary>
        /// Removes trailing slashes, so "http://host/jira/" gives "http://host/jira". Null stays
        /// null.
        /// </summary>
        public static string TrimEndingSlash(this string value)
        {
            return value?.TrimEnd('/');
        }

        /// <summary>
        /// Removes leading backslashes, so "\Proj\Area" gives "Proj\Area". Null stays null.
        /// </summary>
        public static string TrimStartBackSlash(this string value)
        {
            return value?.TrimStart('\\');
        }

        /// <summary>
        /// False when either string is null.
        /// </summary>
        public static bool ContainsIgnoreCase(this string value, string part)
        {
            return value != null && part != null && value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Lower-cases with the invariant culture; null stays null.
        /// </summary>
        public static string ToLowerSafe(this string value)
        {
            return value?.ToLowerInvariant();
        }

        /// <summary>
        /// Removes HTML tags and decodes HTML entities, so "&lt;b&gt;a&amp;amp;b&lt;/b&gt;" gives
        /// "a&amp;b". Null stays null.
        /// </summary>
        public static string StripHtmlTags(this string value)
        {
            return value == null ? null : WebUtility.HtmlDecode(HtmlTagRegex.Replace(value, string.Empty));
        }
    }
}
