using System;
using System.Threading;
using synchronizer.MarkupConverter.Converters.Steps;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    /// <summary>
    /// The test steps field: its steps XML becomes a wiki table with the columns Step, Action,
    /// Expected Result and Step Id. Writing steps back to TFS is not supported.
    /// </summary>
    public class TfsStepsCaster : TfsCaster
    {
        /// <summary>
        /// A test case without steps gives the table header alone.
        /// </summary>
        public IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue)
        {
            var converter = new StepsToMarkupConverter();
            var steps = tfsValue?.ToString();
            return new IntermediateFieldValue(string.IsNullOrWhiteSpace(steps)
                ? converter.ConvertToEmptyStepsTable()
                : converter.Convert(steps));
        }

        public object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken)
        {
            throw new NotSupportedException("Writing the TFS test steps field is not supported");
        }
    }
}
