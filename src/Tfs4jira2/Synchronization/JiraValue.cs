using System;
using LanguageExt;
using Newtonsoft.Json.Linq;

namespace synchronizer.Tfs4jira2.Synchronization
{
    /// <summary>
    /// Holds a Jira field value, together with its HTML rendering when the field was fetched
    /// expanded.
    /// </summary>
    public class JiraValue
    {
        /// <summary>
        /// A new instance is built on every read, so compare by Value, not by reference.
        /// </summary>
        public static JiraValue NULL_VALUE => new JiraValue(null);

        /* A non-rendered representation of the actual JIRA field value. Format of this is per-type of field. */
        public JToken Value { get; }
        
        /** A rendered representation of the actual JIRA field value. This is in HTML format. 
         * This field is only present when the field is expanded. Use expand=renderedFields to expand. */
        public Option<JToken> RenderedValue {get;}

        public JiraValue(JToken value, JToken renderedValue)
        {
            Value = value;
            RenderedValue = renderedValue;
        }

        /// <summary>
        /// RenderedValue keeps its default here, so callers must handle the absent case.
        /// </summary>
        public JiraValue(JToken value)
        {
            Value = value;
        }

        public override String ToString()
        {
            return $"JiraValue = {nameof(Value)}: '{Value}', {nameof(RenderedValue)}: '{RenderedValue}'";
        }
    }
}
