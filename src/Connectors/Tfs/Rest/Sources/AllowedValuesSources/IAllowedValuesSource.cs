/*
 * Returns the allowed values of a project's field as value and label pairs. Unlike ISprintSource,
 * it takes the connection as an explicit argument.
 */
using System.Collections.Generic;
using System.Threading;
using synchronizer.Domain.Entity;

namespace synchronizer.Connectors.Tfs.Rest.Sources.AllowedValuesSources
{
    public interface IAllowedValuesSource 
    {
        IEnumerable<ValueWithLabel> GetAllowedValues(SafeVssConnection safeVssConnection, string projectId, string fieldName, CancellationToken cancellationToken);
    }
}
