/*
 * Finds the project collections on a TFS server through its SOAP configuration server and exposes
 * them as pairs of instance-id string and short collection name. The credentials constructor
 * builds the configuration server once. Every lookup afterwards queries the server catalog again
 * through GetProjectCollectionObjectsFrom, which keeps only collections that authenticate.
 * GetProjectCollectionsFrom then turns those collections into pairs. The parameterless constructor
 * leaves both fields null, and GetTfsCollections and GetProjectCollection are virtual, so a
 * subclass can replace them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using log4net;
using LanguageExt;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Sources;
using synchronizer.Domain.Entity;
using synchronizer.Utils;

namespace synchronizer.Connectors.Tfs.Soap.Sources {
    public class TfsSoapProjectCollectionSource : ITfsProjectCollectionSource {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapProjectCollectionSource));
        private readonly TfsCredentials tfsCredentials;
        private readonly TfsConfigurationServer tfsConfigurationServer;

        public TfsSoapProjectCollectionSource() {
        }

        public TfsSoapProjectCollectionSource(TfsCredentials tfsCredentials) {
            this.tfsCredentials = tfsCredentials;
            var connectionFactory = new TfsSoapConnectionFactory();
            tfsConfigurationServer = connectionFactory.Create(tfsCredentials);
        }

        public virtual List<KeyValuePair<string, string>> GetTfsCollections()
        {
            return GetProjectCollectionsFrom();
        }

        public Option<string> GetCollectionKeyByNameIfSuchCollectionExists(string collectionName)
        {
            // The name comparison is exact and case-sensitive against the shortened name. When
            // nothing matches, Find yields a default pair whose Key is null, and that null is what
            // gets converted into the Option.
            return GetProjectCollectionsFrom().Find(coll => coll.Value.Equals(collectionName)).Key;
        }

        public virtual KeyValuePair<string, string>? GetProjectCollection(SyncProfile syncProfile) {
            var collections = GetProjectCollectionsFrom();
            if (collections == null) {
                return null;
            }

            // Returns the first pair whose key, an instance-id string, equals the profile's
            // TfsCollection in an ordinal comparison, or null when there is none.
            foreach (var coll in collections.Where(coll => coll.Key == syncProfile.TfsCollection)) {
                return coll;
            }

            return null;
        }

        public string GetProjectCollectionInstanceId()
        {
            // Uses the collection GUID from the credentials, so it depends on the credentials
            // constructor having been used.
            var projectCollectionObject = GetProjectCollectionObject(tfsCredentials.CollectionGuid);
            return projectCollectionObject == null ? null : projectCollectionObject.InstanceId.ToString();
        }

        public TfsTeamProjectCollection GetProjectCollectionObject(string tfsCollectionGuid) {
            var projectCollections = GetProjectCollectionObjectsFrom();
            if (projectCollections == null) {
                return null;
            }
            // Guid.ToString() produces the lowercase hyphenated form, so tfsCollectionGuid must be
            // written that way to match. An upper-case GUID string finds nothing and returns null.
            return projectCollections.FirstOrDefault(coll => coll.InstanceId.ToString().Equals(tfsCollectionGuid));
        }

        private List<KeyValuePair<string, string>> GetProjectCollectionsFrom() {
            Log.Debug($"Get tfs project from {tfsConfigurationServer}");
            Preconditions.checkNotNull(tfsConfigurationServer, "Configuration cannot be retrieved from TFS, check if you have correct permissions to access it.");

            var projectCollections = GetProjectCollectionObjectsFrom();
            var keyValueList = new List<KeyValuePair<string, string>>();
            foreach (var teamProjectCollection in projectCollections) {
                if (teamProjectCollection == null) {
                    continue;
                }
                var instanceId = teamProjectCollection.InstanceId;
                var name = teamProjectCollection.Name;
                name = name.Contains("/")
                    ? name.Substring(name.LastIndexOf("/", StringComparison.Ordinal) + 1)
                    : name.Substring(name.LastIndexOf("\\", StringComparison.Ordinal) + 1);
                // A name that ends in a separator becomes empty after the cut and is replaced
                // here.
                if (string.IsNullOrEmpty(name)) {
                    name = "DefaultCollection";
                }

                keyValueList.Add(new KeyValuePair<string, string>(instanceId.ToString(), name));
            }

            return keyValueList;
        }

        private IEnumerable<TfsTeamProjectCollection> GetProjectCollectionObjectsFrom() {
            Log.Debug($"Retrieving project collection objects from server: {tfsConfigurationServer}, with catalog node: {tfsConfigurationServer.CatalogNode}");
            Preconditions.checkNotNull(tfsConfigurationServer.CatalogNode, "Project list retrieved from TFS is empty, check if you have correct permissions to access it.");

            // Queries only the direct ProjectCollection children of the server catalog node,
            // because recursive is false. It reads each child's InstanceId property as a Guid,
            // resolves that Guid to a collection object, and drops the nulls and the collections
            // that fail authentication. ToList materializes the result, so authentication runs
            // once per call and not on every enumeration.
            return tfsConfigurationServer.CatalogNode
                .QueryChildren(new[] {CatalogResourceTypes.ProjectCollection}, false, CatalogQueryOptions.None).Select(
                    collectionNode => new Guid(collectionNode.Resource.Properties["InstanceId"]))
                .Select(tfsConfigurationServer.GetTeamProjectCollection)
                .Where(collection => collection != null)
                .Where(IsTeamProjectCollectionAuthenticated)
                .ToList();
        }

        private bool IsTeamProjectCollectionAuthenticated(TfsTeamProjectCollection collection) {
            try {
                // Any exception from EnsureAuthenticated is logged at debug level and the
                // collection is left out. A collection the user cannot reach therefore disappears
                // from the list instead of making the whole listing fail.
                collection.EnsureAuthenticated();
                return true;
            }
            catch (Exception e) {
                Log.Debug($"Collection {collection.Name} cannot be enabled because: {e.Message}");
                return false;
            }
        }
    }
}
