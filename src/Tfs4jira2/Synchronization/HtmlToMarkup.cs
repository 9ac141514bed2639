/*
 * Converts an HTML string into Jira wiki markup by running an ordered list of regular-expression
 * substitutions over it, deleting any tag still left, and then decoding HTML entities. Null input
 * gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class HtmlToMarkup
    {
        /// <summary>
        /// Order matters. Source newlines go first, so line breaks come only from br, p and li, and
        /// a link split over lines still matches. The formatting patterns match only text with no
        /// nested tag, so "&lt;b&gt;&lt;i&gt;x&lt;/i&gt;&lt;/b&gt;" ends as "_x_".
        /// </summary>
        private static readonly List<KeyValuePair<String, String>> HtmlToJiraMarkupSubstitute =
            new List<KeyValuePair<String, String>>
            {
                new KeyValuePair<String, String>("\n", ""),
                new KeyValuePair<String, String>("<br/>", "\n"),
                new KeyValuePair<String, String>("<br>", "\n"),
                new KeyValuePair<String, String>("<p>", "\n"),
                new KeyValuePair<String, String>("<li>", "\n* "),

                new KeyValuePair<String, String>("<strong>([^<]+)</strong>", "*$1*"),
                new KeyValuePair<String, String>("<b>([^<]+)</b>", "*$1*"),
                new KeyValuePair<String, String>("<i>([^<]+)</i>", "_$1_"),
                new KeyValuePair<String, String>("<em>([^<]+)</em>", "_$1_"),
                new KeyValuePair<String, String>("<u>([^<]+)</u>", "+$1+"),
                new KeyValuePair<String, String>("<ins>([^<]+)</ins>", "+$1+"),


                new KeyValuePair<string, string>("<a href=\"(.*?)\".*?>(.*?)</a>", "[$2|$1]")
            };

        public static string HtmlToJiraMarkup(String tfsValue)
        {
            if (tfsValue == null)
            {
                return null;
            }

            // Each pair runs on the previous result, ignoring case. For example,
            // "<P>Hi<br>you</P>" becomes "\nHi\nyou</P>" here.
            String resultValue = HtmlToJiraMarkupSubstitute
                .Aggregate(tfsValue, (current, substitute) =>
                    Regex.Replace(current, substitute.Key,
                        substitute.Value, RegexOptions.IgnoreCase | RegexOptions.Multiline));

            // Lazily deletes leftover tags such as "</P>" or "<ul>".
            resultValue = Tag.Replace(resultValue, "");
            // Entities are decoded last, so text such as "&lt;b&gt;" becomes a literal "<b>" and
            // is not read as a tag.
            return HttpUtility.HtmlDecode(resultValue);
        }

        private static readonly Regex Tag = new Regex("<.*?>");
    }
}
