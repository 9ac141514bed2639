using HtmlAgilityPack;
using MarkupConverter;
using MarkupConverter.Converters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using synchronizer.Tfs4jira2.Unity;

namespace synchronizer.MarkupConverter.Converters.Steps
{
	[ApplicationService]
	public class StepsToMarkupConverter
	{
		private IDictionary<string, IConverter> converters = new Dictionary<string, IConverter>();
		/// <summary>
		/// Node converters are searched for in the Nodes namespace under this class's namespace.
		/// </summary>
		private readonly string @namespace = $"{MethodBase.GetCurrentMethod().DeclaringType.Namespace}.Nodes";

		/// <summary>
		/// Only direct subclasses count, because BaseType must equal StepsConverter. The created
		/// instances are not kept here.
		/// </summary>
		public StepsToMarkupConverter()
		{
			//Register other converters
			var converterNames =
				from t in Assembly.GetExecutingAssembly().GetTypes()
				where t.Namespace == @namespace && t.IsClass && t.BaseType == typeof(StepsConverter)
				select t;

			foreach (var converterName in converterNames) Activator.CreateInstance(converterName, this);
		}

		public string Convert(string html)
		{
			Cleaner cleaner = new Cleaner();
			string pretiedHtml = cleaner.PreTidy(html);

			HtmlDocument doc = new HtmlDocument();
			doc.LoadHtml(pretiedHtml);
			// We create an HtmlNode object anyway. So let's not duplicate step and create it explicitely:
			var node = doc.DocumentNode;
			// Conversion starts at the document root, whose node name is looked up like any tag.
			return Lookup(node.Name).Convert(node);
		}

		public string ConvertToEmptyStepsTable()
		{
			// Only the header row, framed by line breaks, with no step rows.
			return $"{Environment.NewLine}||Step||Action||Expected Result||Step Id||{Environment.NewLine}";
		}

		/**
		 * All other remain Steps Converters methods are kind-of private. Do not use them.
		 */
		public void Register(string tagName, IConverter converter)
		{
			// Dictionary.Add throws if the same tag is registered twice.
			converters.Add(tagName, converter);
		}

		public void Unregister(string tagName)
		{
			converters.Remove(tagName);
		}

		public IConverter Lookup(string tagName)
		{
			// Unknown tags fall back to the converter of type Nodes.ByPassStep.
			if (converters.ContainsKey(tagName))
				return converters[tagName];

			var strkey = converters.FirstOrDefault(x => x.Value.GetType() == typeof(Nodes.ByPassStep)).Key;
			return converters[strkey];
		}

		protected IConverter GetDefaultConverter(string tagName)
		{
			throw new UnknownTagException(tagName);
		}

		/**
		 * This function can't be internal, cause we refer to it from all of the converters
		 * to convert embedded tags into Markup.
		 */
		public string Convert(HtmlNode node)
		{
			return Lookup(node.Name).Convert(node);
		}
	}
}
