using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    /// <summary>
    /// Integer and Double fields; numbers travel as invariant-culture text, e.g. "3.5".
    /// </summary>
    public class TfsNumberCaster : TfsCaster
    {
        private readonly bool isInteger;

        public TfsNumberCaster(bool isInteger)
        {
            this.isInteger = isInteger;
        }

        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            var str = TfsStringCaster.ToText(tfsValue);
            return string.IsNullOrEmpty(str) ? new IntermediateFieldValue() : new IntermediateFieldValue(str);
        }

        /// <summary>
        /// Only the first value is written; an integer field gets the rounded number, e.g. "2.5"
        /// gives 2 (banker's rounding), and text that is no number throws FormatException.
        /// </summary>
        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            var str = value.HasRawValue ? value.RawValue : value.Value?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            var number = double.Parse(str.Trim(), CultureInfo.InvariantCulture);
            return isInteger ? (object)Convert.ToInt32(number) : number;
        }
    }
}
