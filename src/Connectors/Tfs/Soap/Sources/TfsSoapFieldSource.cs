/*
 * Lists the work-item fields of one team project through the TFS SOAP work item store, as pairs of
 * field reference name and display name. The constructor connects with the given credentials to
 * the collection that the credentials' collection GUID names, and it keeps that collection's
 * WorkItemStore. Both public methods pass a different filter into GetFields. GetFields finds the
 * project by the end of its URI path and merges the matching field definitions of all the
 * project's work item types into one entry per reference name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Sources;

namespace synchronizer.Connectors.Tfs.Soap.Sources {
    public class TfsSoapFieldSource : ITfsFieldsSource {
        private readonly WorkItemStore workItemStore;

        public TfsSoapFieldSource(TfsCredentials tfsCredentials) {
            if (tfsCredentials == null) {
                throw new System.ArgumentNullException(nameof(tfsCredentials));
            }
            var connectionFactory = new TfsSoapConnectionFactory();
            // Guid.Parse throws FormatException when CollectionGuid is malformed, so a bad value
            // makes construction fail instead of a later lookup.
            var projectCollection = connectionFactory.Create(tfsCredentials).GetTeamProjectCollection(System.Guid.Parse(tfsCredentials.CollectionGuid));
            workItemStore = (WorkItemStore) projectCollection.GetService(typeof(WorkItemStore));
        }

        public IEnumerable<KeyValuePair<string, string>> GetAllFields(string projectId, CancellationToken cancellationToken)
        {
            return GetFields(projectId, IsAnyAvailableField);
        }

        public IEnumerable<KeyValuePair<string, string>> GetCustomFields(string projectId, CancellationToken cancellationToken)
        {
            return GetFields(projectId, IsCustomField);
        }

        private IEnumerable<KeyValuePair<string, string>> GetFields(string projectId, System.Func<FieldDefinition, bool> predicate)
        {
            var project = workItemStore.Projects.Cast<Project>()
                .FirstOrDefault(p => p.Uri.AbsolutePath.ToUpperInvariant().EndsWith($"/{projectId.ToUpperInvariant()}"));
            if (project == null)
            {
                // An unknown project gives an empty sequence rather than an error.
                return Enumerable.Empty<KeyValuePair<string, string>>();
            }

            var fields = new List<KeyValuePair<string, string>>();

            var dictionary = new Dictionary<string, string>();
            foreach (var field in project.WorkItemTypes.Cast<WorkItemType>()
                .SelectMany(type => type.FieldDefinitions.Cast<FieldDefinition>(),
                    (type, fieldDefinition) => new {type, fieldDefinition})
                .Where(type => predicate(type.fieldDefinition))
                .Select(type => type.fieldDefinition))
            {
                // One field usually appears in several work item types, so the indexer is used
                // instead of Add, which would throw on the repeated key. The dictionary keeps one
                // entry per reference name, and the display name seen last wins.
                dictionary[field.ReferenceName] = field.Name;
            }

            fields.AddRange(dictionary);
            return fields.Select(field => new KeyValuePair<string, string>(field.Key, field.Value));
        }

        private static bool IsAnyAvailableField(FieldDefinition field)
        {
            return true;
        }

        private static bool IsCustomField(FieldDefinition fieldDefinition)
        {
            // A custom field needs a reference name without the "System." or "Microsoft." prefix
            // and a string value type. For example, a string field "Custom.Team" passes, while
            // "System.Title" is excluded even though it is also a string.
            return !fieldDefinition.ReferenceName.StartsWith("System.") &&
                   !fieldDefinition.ReferenceName.StartsWith("Microsoft.") &&
                   fieldDefinition.SystemType == typeof (string);
        }
    }
}
