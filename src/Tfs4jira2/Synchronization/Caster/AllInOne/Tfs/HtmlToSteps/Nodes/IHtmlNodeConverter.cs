using HtmlAgilityPack;
using System.Collections.Generic;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes
{
    public interface IHtmlNodeConverter
    {
        /// <summary>
        /// Lets a converter hand child nodes to other converters for their tags.
        /// </summary>
        List<IHtmlNodeConverter> AvailableNodeConverters { get; }

        StepsModel StepsModel { get; }

        /// <summary>
        /// Tag names this converter handles.
        /// </summary>
        List<string> SupporrtedTags { get; }

        /// <summary>
        /// Converts node to string 
        /// </summary>
        string ConvertToString(HtmlNode node);

        /// <summary>
        /// Converts node to result and keeps it in the memory for later query
        /// </summary>
        /// <param name="node"></param>
        void ConvertToStepsModel(HtmlNode node);
    }
}
