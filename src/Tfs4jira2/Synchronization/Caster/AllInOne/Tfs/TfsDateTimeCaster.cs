using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    /// <summary>
    /// DateTime fields; dates travel in the universal sortable form, e.g. "2020-01-02 03:04:05Z",
    /// as the Jira date casters read and write them.
    /// </summary>
    public class TfsDateTimeCaster : TfsCaster
    {
        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            var str = TfsStringCaster.ToText(tfsValue);
            return string.IsNullOrEmpty(str) ? new IntermediateFieldValue() : new IntermediateFieldValue(new List<string> { str });
        }

        /// <summary>
        /// Only the first value is written, as a UTC DateTime; an empty value gives null.
        /// </summary>
        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            var str = value.HasRawValue ? value.RawValue : value.Value?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(str))
            {
                return null;
            }

            return DateTimeOffset.Parse(str, CultureInfo.InvariantCulture).UtcDateTime;
        }
    }
}
