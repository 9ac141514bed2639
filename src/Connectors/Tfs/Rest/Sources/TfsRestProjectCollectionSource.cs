/*
 * Lists the TFS project collections visible to the given credentials and answers lookups on them
 * by name or id. Every public method goes through FetchTeamProjectCollections, which opens a new
 * connection, requests the collections and maps each to a pair of collection id as text and name.
 * Nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanguageExt;
using Microsoft.TeamFoundation.Core.WebApi;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Sources;
using synchronizer.Domain.Entity;

namespace synchronizer.Connectors.Tfs.Rest.Sources
{
    public class TfsRestProjectCollectionSource : ITfsProjectCollectionSource
    {
        private readonly TfsCredentials tfsCredentials;

        public TfsRestProjectCollectionSource(TfsCredentials tfsCredentials)
        {
            if (tfsCredentials == null)
            {
                throw new ArgumentNullException(nameof(tfsCredentials));
            }

            this.tfsCredentials = tfsCredentials;
        }

        public List<KeyValuePair<string, string>> GetTfsCollections()
        {
            return FetchTeamProjectCollections().ToList();
        }

        public Option<string> GetCollectionKeyByNameIfSuchCollectionExists(string collectionName)
        {
            // Matches on the collection name with exact, case-sensitive string equality and
            // returns the matching pair's key, the collection id.
            return FetchTeamProjectCollections().FirstOrDefault(teamProjectCollection => teamProjectCollection.Value.Equals(collectionName)).Key;
        }

        public KeyValuePair<string, string>? GetProjectCollection(SyncProfile syncProfile)
        {
            // Compares the profile's TfsCollection against the key, which is the collection id as
            // text.
            return FetchTeamProjectCollections().FirstOrDefault(teamProjectCollection => teamProjectCollection.Key.Equals(syncProfile.TfsCollection));
        }

        /// <summary>
        /// Returns the id of the first collection in the server's list, or null when the list is
        /// empty.
        /// </summary>
        public string GetProjectCollectionInstanceId()
        {
            var projectCollection = GetTfsCollections();

            if (projectCollection.Any())
            {
                return projectCollection[0].Key;
            }

            return null;
        }

        private IEnumerable<KeyValuePair<string, string>> FetchTeamProjectCollections()
        {
            var safeVssConnectionFactory = new TfsRestConnectionFactory();

            using (var safeVssConnection = safeVssConnectionFactory.Create(tfsCredentials))
            {
                var client = safeVssConnection.GetClient<ProjectCollectionHttpClient>();
                // .Result blocks until the collections arrive; the mapping below runs over this
                // list, so the pairs stay readable after the connection is disposed.
                var teamProjectCollections = client.GetProjectCollections().Result;

                return GetOnlyOneCollectionAsDefaultOne(teamProjectCollections);
            }

        }

        /// <summary>
        /// Each collection becomes a pair whose key is Id.ToString() and whose value is its Name.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> GetOnlyOneCollectionAsDefaultOne(IEnumerable<TeamProjectCollectionReference> teamProjectCollections)
        {
            return teamProjectCollections.Select(
                teamProjectCollection => new KeyValuePair<string, string>(teamProjectCollection.Id.ToString(), teamProjectCollection.Name));
        }
    }
}
