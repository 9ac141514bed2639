/*
 * Lists a project's fields as string key and value pairs, either all of them or only the custom
 * ones, with a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;

namespace synchronizer.Connectors.Tfs.Sources
{
    public interface ITfsFieldsSource
    {
        IEnumerable<KeyValuePair<string, string>> GetAllFields(string projectId, CancellationToken cancellationToken);

        IEnumerable<KeyValuePair<string, string>> GetCustomFields(string projectId, CancellationToken cancellationToken);
    }
}
