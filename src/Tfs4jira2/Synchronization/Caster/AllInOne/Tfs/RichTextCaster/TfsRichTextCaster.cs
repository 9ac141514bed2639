using System.Linq;
using System.Threading;
using System.Web;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster
{
    /// <summary>
    /// Converts TFS HTML to wiki markup, and wiki values back to HTML: the HTML rendered by the
    /// issue tracker when it is present, otherwise the encoded text with line breaks kept.
    /// </summary>
    public class TfsRichTextCaster : TfsCaster
    {
        /// <summary>
        /// A null or empty value gives an empty intermediate value; otherwise the raw value is the
        /// trimmed markup, e.g. "&lt;p&gt;Hi &lt;b&gt;you&lt;/b&gt;&lt;/p&gt;" gives "Hi *you*".
        /// </summary>
        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            var html = tfsValue?.ToString();
            if (string.IsNullOrEmpty(html))
            {
                return new IntermediateFieldValue();
            }

            return new IntermediateFieldValue(HtmlToMarkup.HtmlToJiraMarkup(html).Trim());
        }

        /// <summary>
        /// Null when there is no value at all.
        /// </summary>
        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            if (value.HtmlRenderedValue.IsSome)
            {
                return value.HtmlRenderedValue.IfNone(string.Empty);
            }

            string text = value.HasRawValue ? value.RawValue : value.Value?.FirstOrDefault();
            if (text == null)
            {
                return null;
            }

            return HttpUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n", "<br>");
        }
    }
}
