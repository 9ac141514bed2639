/*
 * Maps simple formatting tags to wrapping characters: b, strong and h1 to h6 become "*", u becomes
 * "+", and i becomes "_". One instance registers under every key of the table.
 */
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class Trivials : StepsConverter
    {
        private IDictionary<string, string> mappings = new Dictionary<string, string>
        {
            {"b", "*"},
            {"strong", "*"},
            {"h1", "*"},
            {"h2", "*"},
            {"h3", "*"},
            {"h4", "*"},
            {"h5", "*"},
            {"h6", "*"},
            {"u", "+"},
            {"i", "_"}
        };

        public Trivials(StepsToMarkupConverter toMarkdownConverter)
            : base(toMarkdownConverter)
        {
            foreach (var tag in mappings.Keys)
                ToMarkdownConverter.Register(tag, this);
        }

        public override string Convert(HtmlNode node)
        {
            var text = TreatChildren(node);
            // Whitespace-only content is returned unchanged. Otherwise the text is trimmed and
            // wrapped, so "<b> hi </b>" gives "*hi*".
            return string.IsNullOrEmpty(text.Trim()) || AlreadyItalic(node)
                ? text
                : mappings[node.Name.ToLower()] + text.Trim() + mappings[node.Name.ToLower()];
        }

        /// <summary>
        /// True when any ancestor has the same tag name, so nested identical tags, not only
        /// italics, are wrapped once at the outer level.
        /// </summary>
        private bool AlreadyItalic(HtmlNode node)
        {
            return node.Ancestors(node.Name.ToLower()).Any();
        }
    }
}
