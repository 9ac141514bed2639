/*
 * Converts "a" tags by returning only their children's converted text, so the link markup itself
 * is dropped.
 */
using HtmlAgilityPack;

namespace synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class A : StepsConverter
    {
        public A(StepsToMarkupConverter toMarkdownConverter)
            : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("a", this);
        }

        public override string Convert(HtmlNode node)
        {
            return TreatChildren(node);
        }
    }
}
