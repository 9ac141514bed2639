using System.Linq;
using System.Threading;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    /// <summary>
    /// Boolean fields travel as "True" / "False".
    /// </summary>
    public class TfsBooleanCaster : TfsCaster
    {
        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            var str = TfsStringCaster.ToText(tfsValue);
            return string.IsNullOrEmpty(str) ? new IntermediateFieldValue() : new IntermediateFieldValue(str);
        }

        /// <summary>
        /// Parsing ignores case and surrounding spaces; other text throws FormatException.
        /// </summary>
        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            var str = value.HasRawValue ? value.RawValue : value.Value?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            return bool.Parse(str.Trim());
        }
    }
}
