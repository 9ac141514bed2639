/*
 * Handles "div" nodes by returning the concatenated conversion of their children, adding no line
 * break or markup of its own.
 */
using HtmlAgilityPack;

namespace synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class Div : StepsConverter
    {
        public Div(StepsToMarkupConverter toMarkdownConverter)
            : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("div", this);
        }

        public override string Convert(HtmlNode node)
        {
            return TreatChildren(node);
        }
    }
}
