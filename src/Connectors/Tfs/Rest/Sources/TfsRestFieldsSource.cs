/*
 * Lists the work item fields of a TFS project as pairs of reference name and display name, either
 * all fields or only custom text fields. Each call opens a fresh connection, reads the full field
 * list, filters it with a predicate and maps the matches to pairs.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Sources;
using System;
using System.Threading;

namespace synchronizer.Connectors.Tfs.Rest.Sources {

    public class TfsRestFieldsSource : ITfsFieldsSource {

        private readonly TfsCredentials tfsCredentials;
        private readonly TfsRestConnectionFactory tfsRestConnectionFactory;

        /// <summary>
        /// Builds its own connection factory, so callers supply only credentials.
        /// </summary>
        public TfsRestFieldsSource(TfsCredentials tfsCredentials) {

            if (tfsCredentials == null) {
                throw new ArgumentNullException(nameof(tfsCredentials));
            }

            this.tfsCredentials = tfsCredentials;
            this.tfsRestConnectionFactory = new TfsRestConnectionFactory();
        }

        public IEnumerable<KeyValuePair<string, string>> GetAllFields(string projectId, CancellationToken cancellationToken) {
            return GetFields(projectId, IsAnyAvailableField, cancellationToken);
        }

        public IEnumerable<KeyValuePair<string, string>> GetCustomFields(string projectId, CancellationToken cancellationToken) {
            return GetFields(projectId, IsCustomField, cancellationToken);
        }

        /// <summary>
        /// .Result blocks until the request completes and wraps a failure in an AggregateException.
        /// The Where and Select stay lazy but run over the list already received, so enumerating
        /// the result after the connection is disposed makes no further request.
        /// </summary>
        private IEnumerable<KeyValuePair<string, string>> GetFields(string projectId, Func<WorkItemField, bool> predicate, CancellationToken cancellationToken) {
            using (var safeVssConnection = tfsRestConnectionFactory.Create(tfsCredentials))
            {
                var fields = safeVssConnection.GetClient<WorkItemTrackingHttpClient>().GetFieldsAsync(
                    projectId,
                    cancellationToken: cancellationToken).Result;

                var workItemFields = fields.Where(predicate);

                // Key is the reference name, for example "System.Title"; Value is the display
                // name, such as "Title".
                return workItemFields.Select(field => new KeyValuePair<string, string>(field.ReferenceName, field.Name));
            }
        }

        private static bool IsAnyAvailableField(WorkItemField field) {
            return true;
        }

        /// <summary>
        /// A field counts as custom only if its reference name starts with neither "System." nor
        /// "Microsoft." and its type is String; "Custom.Team" of type String passes, while
        /// "Custom.Points" of type Double does not.
        /// </summary>
        private static bool IsCustomField(WorkItemField field) {
            if (field.ReferenceName.StartsWith("System.") || field.ReferenceName.StartsWith("Microsoft.")) {
                return false;
            }

            return field.Type.Equals(FieldType.String);
        }
    }
}
