using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HtmlAgilityPack;
using MarkupConverter.Converters;

namespace MarkupConverter
{
    /// <summary>
    /// Converts HTML into wiki markup. Every ConverterBase subclass in the Converters namespace
    /// registers itself here per tag name; a tag with no registered converter keeps only the
    /// converted output of its children, and a text node gives its decoded text.
    /// </summary>
    public class Converter
    {
        private readonly IDictionary<string, IConverter> converters = new Dictionary<string, IConverter>();

        private readonly IConverter defaultConverter;

        public Converter()
        {
            defaultConverter = new DefaultConverter(this);

            var converterTypes =
                from t in Assembly.GetExecutingAssembly().GetTypes()
                where t.Namespace == "synchronizer.MarkupConverter.Converters" && t.IsClass && t.BaseType == typeof(ConverterBase)
                select t;

            foreach (var converterType in converterTypes) Activator.CreateInstance(converterType, this);
        }

        public string Convert(string html)
        {
            Cleaner cleaner = new Cleaner();
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(cleaner.PreTidy(html));
            return Convert(doc.DocumentNode);
        }

        public void Register(string tagName, IConverter converter)
        {
            // Dictionary.Add throws if the same tag is registered twice.
            converters.Add(tagName, converter);
        }

        public IConverter Lookup(string tagName)
        {
            return converters.ContainsKey(tagName) ? converters[tagName] : defaultConverter;
        }

        public string Convert(HtmlNode node)
        {
            return Lookup(node.Name).Convert(node);
        }

        private class DefaultConverter : ConverterBase
        {
            public DefaultConverter(Converter converter) : base(converter)
            {
            }

            public override string Convert(HtmlNode node)
            {
                return node.NodeType == HtmlNodeType.Text
                    ? DecodeHtml(node.InnerText)
                    : node.NodeType == HtmlNodeType.Comment ? string.Empty : TreatChildren(node);
            }
        }
    }
}
