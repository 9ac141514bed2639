using System.Linq;
using System.Web;
using HtmlAgilityPack;
using MarkupConverter.Converters;

namespace synchronizer.MarkupConverter.Converters.Steps
{
    /// <summary>
    /// Base of the node converters under Nodes: each one registers itself for its tags with
    /// ToMarkdownConverter and converts its children through it.
    /// </summary>
    public abstract class StepsConverter : IConverter
    {
        protected StepsToMarkupConverter ToMarkdownConverter { get; }

        protected StepsConverter(StepsToMarkupConverter toMarkdownConverter)
        {
            ToMarkdownConverter = toMarkdownConverter;
        }

        public abstract string Convert(HtmlNode node);

        /// <summary>
        /// Concatenates the converted output of the node's children, in document order.
        /// </summary>
        protected string TreatChildren(HtmlNode node)
        {
            return string.Concat(node.ChildNodes.ToList().Select(child => ToMarkdownConverter.Convert(child)));
        }

        protected string DecodeHtml(string html)
        {
            return HttpUtility.HtmlDecode(html ?? string.Empty);
        }
    }
}
