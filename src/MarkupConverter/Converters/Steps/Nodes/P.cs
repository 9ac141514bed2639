/*
 * Converts "p" nodes into a space and a platform newline followed by their children's text, so
 * each paragraph starts on a new line.
 */
using HtmlAgilityPack;

namespace synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class P : StepsConverter
    {
        public P(StepsToMarkupConverter toMarkdownConverter)
            : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("p", this);
        }

        public override string Convert(HtmlNode node)
        {
            var text = TreatChildren(node);
            return string.Format(" {0}{1}", System.Environment.NewLine, text);
        }
    }
}
