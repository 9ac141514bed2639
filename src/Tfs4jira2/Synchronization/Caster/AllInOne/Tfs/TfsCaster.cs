using synchronizer.Tfs4jira2.Synchronization.Model;
using System.Threading;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs
{
    /// <summary>
    /// When using TfsCaster interface, remember that StepsModel must be 
    /// constructed first with constructor with SynchronizationContext as parameter
    /// </summary>
    public interface TfsCaster
    {
        /// <summary>
        /// The object goes to the intermediate form with no cancellation, unlike the reverse
        /// direction.
        /// </summary>
        IntermediateFieldValue TfsValueToIntermediateValue(object tfsValue);

        object IntermediateValueToTfsValue(IntermediateFieldValue value, CancellationToken cancellationToken);
    }
}
