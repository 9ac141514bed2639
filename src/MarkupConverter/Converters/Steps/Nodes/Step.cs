/*
 * Renders each step node as one table row. It prepends a cell holding the step's 1-based position
 * and appends a cell holding the node id. It then writes the converted children after a leading
 * "|" and ends the row with a newline. For example, the third step with id "7" gives
 * "|3|Open|Opens|7|" plus a newline.
 */
using System.Diagnostics.CodeAnalysis;
using HtmlAgilityPack;

namespace synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    [SuppressMessage("ReSharper", "UsePatternMatching")]
    public class Step : StepsConverter
    {
        public Step(StepsToMarkupConverter toMarkdownConverter)
            : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("step", this);
        }

        public override string Convert(HtmlNode node)
        {
            // The position counts all child nodes of the parent, including any whitespace text
            // nodes between steps, so such nodes shift the numbering.
            var currentNodeIndex = node.ParentNode.ChildNodes.GetNodeIndex(node);
            node.PrependChild(CreateChildNode($"{currentNodeIndex + 1}"));
            node.AppendChild(CreateChildNode(node.Id));
            var text = TreatChildren(node).TrimEnd();
            var delimiter = node.Name.ToLower() == "thead" ? "||" : "|";
            return $"{delimiter}{text}{System.Environment.NewLine}";
        }

        private HtmlNode CreateChildNode(string innerHtml)
        {
            var childNode = HtmlNode.CreateNode("<parameterizedstring>");
            childNode.InnerHtml = innerHtml;
            return childNode;
        }
    }
}
