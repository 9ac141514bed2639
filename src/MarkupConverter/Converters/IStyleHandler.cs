/*
 * Internal contract for applying a style value to an HTML node's converted content.
 */
using HtmlAgilityPack;

namespace MarkupConverter.Converters
{
    internal interface IStyleHandler
    {
        string handle(HtmlNode node, string content, string styleValue);
    }
}
