/*
 * Lists a project's work item type names as allowed values, sorted, with fieldName unused.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Domain.Entity;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public class TypeAllowedValuesSource : IAllowedValuesSource
    {
        public IEnumerable<ValueWithLabel> GetAllowedValues(SafeVssConnection safeVssConnection, 
            string projectId, string fieldName, CancellationToken cancellationToken)
         
            => safeVssConnection.GetClient<Microsoft.TeamFoundation.WorkItemTracking.WebApi.WorkItemTrackingHttpClient>()
                .GetWorkItemTypesAsync(projectId, cancellationToken: cancellationToken).Result
                .Select(type => (ValueWithLabel)type.Name)
                .OrderBy(valueWithLabel => valueWithLabel); // Fetched results are unordered. This messes up initial mapping names vs. ids order
    }
}
