/*
 * Contract for converting an HTML node into a string.
 */
using HtmlAgilityPack;

namespace MarkupConverter.Converters
{
    public interface IConverter
    {
        string Convert(HtmlNode node);
    }
}
