/*
 * Passes structural and inline wrapper nodes straight through. One instance registers under the
 * document, html, body, tbody and span names, and returns its children's converted text with no
 * markup or line break added.
 */
using HtmlAgilityPack;

namespace synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class ByPassStep : StepsConverter
    {
        public ByPassStep(StepsToMarkupConverter toMarkdownConverter)
            : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("#document", this);
            ToMarkdownConverter.Register("html", this);
            ToMarkdownConverter.Register("body", this);
            ToMarkdownConverter.Register("tbody", this);
            ToMarkdownConverter.Register("span", this);
        }

        public override string Convert(HtmlNode node)
        {
            return TreatChildren(node);
        }
    }
}
