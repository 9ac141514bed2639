/*
 * Writes a newline and a four-column heading row (Step, Action, Expected Result, Step Id),
 * followed by the converted rows of all child nodes.
 */
using HtmlAgilityPack;

namespace synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class Steps : StepsConverter
    {
        public Steps(StepsToMarkupConverter toMarkdownConverter)
            : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("steps", this);
        }

        public override string Convert(HtmlNode node)
        {
            var text = TreatChildren(node);
            return $"{System.Environment.NewLine}||Step||Action||Expected Result||Step Id||{System.Environment.NewLine}{text}";
        }
    }
}
