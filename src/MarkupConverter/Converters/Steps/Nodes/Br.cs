/*
 * Converts each "br" tag into one platform newline, ignoring any content; it registers itself
 * under "br" when constructed.
 */
using HtmlAgilityPack;

namespace synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class Br : StepsConverter
    {
        public Br(StepsToMarkupConverter toMarkdownConverter)
            : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("br", this);
        }

        public override string Convert(HtmlNode node)
        {
            return string.Format("{0}", System.Environment.NewLine);
        }
    }
}
