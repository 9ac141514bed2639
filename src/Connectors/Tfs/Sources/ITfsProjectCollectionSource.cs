/*
 * Lists TFS project collections as string pairs and resolves a collection by name, for a sync
 * profile, or as an instance id.
 */
using System.Collections.Generic;
using LanguageExt;
using synchronizer.Domain.Entity;

namespace synchronizer.Connectors.Tfs.Sources
{
    public interface ITfsProjectCollectionSource
    {
        List<KeyValuePair<string, string>> GetTfsCollections();

        /// <summary>
        /// Returns an Option, so a name that doesn't match any collection gives None rather than
        /// null.
        /// </summary>
        Option<string> GetCollectionKeyByNameIfSuchCollectionExists(string collectionName);

        /// <summary>
        /// The pair is nullable, so this method can report that nothing was found by returning
        /// null.
        /// </summary>
        KeyValuePair<string, string>? GetProjectCollection(SyncProfile syncProfile);

        string GetProjectCollectionInstanceId();
    }
}
