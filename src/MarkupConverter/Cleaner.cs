using System;

namespace MarkupConverter
{
    /// <summary>
    /// Prepares raw HTML before it is parsed.
    /// </summary>
    public class Cleaner
    {
        /// <summary>
        /// Null gives an empty string; line endings become "\n" and the text is trimmed.
        /// </summary>
        public string PreTidy(string html)
        {
            if (string.IsNullOrWhiteSpace(html))
            {
                return string.Empty;
            }

            return html.Replace("\r\n", "\n").Replace("\r", "\n").Trim();
        }
    }
}
