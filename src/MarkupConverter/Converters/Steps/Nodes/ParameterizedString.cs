/*
 * Turns each parameterizedstring node into one table cell: its trimmed text followed by "|", with
 * an empty cell written as a single space. "description" nodes are registered too but produce
 * nothing.
 */
using System;
using HtmlAgilityPack;
using synchronizer.Extensions;

namespace synchronizer.MarkupConverter.Converters.Steps.Nodes
{
    public class ParameterizedString : StepsConverter
    {
        public ParameterizedString(StepsToMarkupConverter toMarkdownConverter)
            : base(toMarkdownConverter)
        {
            ToMarkdownConverter.Register("parameterizedstring", this);
            ToMarkdownConverter.Register("description", this);
        }

        public override string Convert(HtmlNode node)
        {
            if (node.Name == "description")
            {
                return "";
            }

            // Replaces the inner markup with its decoded text, so any tags inside the cell are
            // flattened before the children are converted.
            node.InnerHtml = System.Web.HttpUtility.HtmlDecode(node.InnerText);
            
            var text = TreatChildren(node).Trim();
            var txt = text.IsNullOrEmpty() ? " " : text;
            return string.Format("{0}|", txt);
        }
    }
}
