/*
 * Returns a fixed list of allowed values for boolean fields. It ignores the connection, project,
 * field name and cancellation token.
 */
using synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource;
using synchronizer.Domain.Entity;
using System.Collections.Generic;
using System.Threading;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;

namespace synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class BooleanAllowedValuesSource : IAllowedValuesSource
    {
        public IEnumerable<ValueWithLabel> GetAllowedValues(SafeVssConnection safeVssConnection, string projectId, string fieldName, CancellationToken cancellationToken)
        {
            // Each call builds a new list holding the labels True and then False, without sending
            // any request to the server.
            return new List<ValueWithLabel> { new ValueWithLabel("True"), new ValueWithLabel("False") };
        }
    }
}
