/*
 * Gets the allowed path values for iteration or area fields. It creates a work item tracking
 * client from the connection and passes it to a TfsRestIterationPathViewSource.
 */
using System.Collections.Generic;
using System.Threading;
using synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource;
using synchronizer.Domain.Entity;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;

namespace synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class IterationPathAllowedValuesSource : IAllowedValuesSource
    {
        public IEnumerable<ValueWithLabel> GetAllowedValues(SafeVssConnection safeVssConnection, string projectId, string fieldName, CancellationToken cancellationToken)
        {
            // The client is disposed when the using block ends. The view source builds and returns
            // a filled list before that happens.
            using (var workItemHttpClient = safeVssConnection.GetClient<WorkItemTrackingHttpClient>())
            {
                return new TfsRestIterationPathViewSource(workItemHttpClient).GetTreePathFieldAllowedValues(projectId, fieldName, cancellationToken);
            }
        }
    }
}
