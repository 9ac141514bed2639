using System.Linq;
using System.Web;
using HtmlAgilityPack;

namespace MarkupConverter.Converters
{
    /// <summary>
    /// Base of the tag converters of Converter; a subclass registers itself in its constructor.
    /// </summary>
    public abstract class ConverterBase : IConverter
    {
        protected Converter Converter { get; }

        protected ConverterBase(Converter converter)
        {
            Converter = converter;
        }

        public abstract string Convert(HtmlNode node);

        /// <summary>
        /// Concatenates the converted output of the node's children, in document order.
        /// </summary>
        protected string TreatChildren(HtmlNode node)
        {
            return string.Concat(node.ChildNodes.ToList().Select(child => Converter.Convert(child)));
        }

        /// <summary>
        /// The node's title attribute, entity-decoded and trimmed; empty when there is none.
        /// </summary>
        public string ExtractTitle(HtmlNode node)
        {
            return DecodeHtml(node.GetAttributeValue("title", string.Empty)).Trim();
        }

        protected string DecodeHtml(string html)
        {
            return HttpUtility.HtmlDecode(html ?? string.Empty);
        }
    }
}
