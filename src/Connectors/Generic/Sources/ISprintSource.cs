/*
 * Returns the allowed values of a tree-path field in a project as value and label pairs, with a
 * cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using synchronizer.Domain.Entity;

namespace synchronizer.Connectors.Generic.Sources
{
    public interface ISprintSource
    {
        IEnumerable<ValueWithLabel> GetTreePathFieldAllowedValues(string projectId, string fieldName, CancellationToken cancellationToken);
    }
}
