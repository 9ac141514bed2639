/*
 * Converts text nodes: whitespace-only text yields nothing, and other text is HTML-decoded with
 * carriage returns and line feeds removed. Surrounding spaces are trimmed only when the direct
 * parent is an ol or ul list.
 */
using HtmlAgilityPack;

namespace synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class StepText : StepsConverter
    {
        public StepText(StepsToMarkupConverter toMarkdownConverter)
            : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("#text", this);
        }

        public override string Convert(HtmlNode node)
        {
            return (node.InnerText.Trim() == string.Empty) ? (string.Empty) : (TreatText(node));
        }

        private string TreatText(HtmlNode node)
        {
            return TrimSpaces(node.ParentNode, DecodeHtml(node.InnerText).Replace("\r", "").Replace("\n", ""));
        }

        private string TrimSpaces(HtmlNode node, string content)
        {
            return (node.Name.Equals("ol") || node.Name.Equals("ul")) ? (content.Trim()) : (content);
        }
    }
}
