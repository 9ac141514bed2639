/*
 * Finds the enabled synchronization profiles that a Jira check-in scan configuration applies to.
 * GetMatchingProfilesFor pairs each profile on the same Jira URL with each enabled repository on
 * the same TFS URL. It then looks up the profile's TFS project collection and keeps the pairs
 * whose collection name matches the repository's. Collection lookups go to TFS through a source
 * built from the profile's credentials, and the results are cached per profile GUID in a static
 * MemoryCache with a fixed absolute expiry. A lookup that finds no collection is cached as a
 * sentinel, so repeated misses do not reach TFS until the entry expires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using synchronizer.Connectors.Tfs;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using System.Runtime.Caching;

namespace synchronizer.Services.Checkins
{
    public class AssociatedCheckins
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AssociatedCheckins));

        private readonly ISyncProfileService syncProfileService;

        private readonly TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory;

        /// <summary>
        /// Static, so entries are shared by all instances; each instance's timeout applies only to
        /// the entries it adds.
        /// </summary>
        private static readonly MemoryCache ThreadsafeCollectionsCache =
            new MemoryCache("AssociatedCheckins.ProjectCollectionCache");

        /// <summary>
        /// The absolute lifetime of a cache entry: 60 seconds, unless the second constructor
        /// overrides it.
        /// </summary>
        private readonly int tfsCollectionCacheExpirationTimeoutSeconds = 60;

        /// <summary>
        /// Stored in place of null, because MemoryCache rejects null values. It is a default pair
        /// whose key and value are both null.
        /// </summary>
        private static readonly KeyValuePair<string, string>? EmptyCollection = new KeyValuePair<string, string>();

        public AssociatedCheckins(ISyncProfileService syncProfileService, TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory)
        {
            this.syncProfileService = syncProfileService;
            this.tfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory;
        }

        public AssociatedCheckins(ISyncProfileService syncProfileService, int expirationOverrideSeconds, TfsProjectCollectionSourceFactory tfsProjectCollectionSourceFactory)
        {
            this.syncProfileService = syncProfileService;
            this.tfsCollectionCacheExpirationTimeoutSeconds = expirationOverrideSeconds;
            this.tfsProjectCollectionSourceFactory = tfsProjectCollectionSourceFactory;
        }

        private KeyValuePair<string, string>? GetProjectCollection(SyncProfile syncProfile)
        {
            var key = syncProfile.Guid.ToString();
            if (ThreadsafeCollectionsCache.Contains(key))
            {
                Log.Debug($"Checkins project collection cache hit for 'associated' and profile:{syncProfile.Name}");
                // Casts back to the nullable pair and turns the sentinel back into null, so a
                // cached miss looks the same to callers as the first lookup did.
                var khmele = (KeyValuePair<string, string>?)ThreadsafeCollectionsCache.GetCacheItem(key).Value;
                return khmele.Equals(EmptyCollection) ? null : khmele;
            }
            Log.Debug($"Checkins project collection cache miss for 'associated' and profile:{syncProfile.Name}");
            var syncProfileEntity = new SynchronizationProfile(syncProfile);
            var tfsProjectCollectionSource =
                tfsProjectCollectionSourceFactory.CreateProjectCollectionSource(syncProfileEntity.TfsCredentials);
            var collectionToCache = tfsProjectCollectionSource.GetProjectCollection(syncProfile);
            // The entry expires at now plus the timeout, however often it is read. If another
            // thread has already cached this key, Add keeps the existing entry, and the fresh
            // result is still returned here.
            ThreadsafeCollectionsCache.Add(key, collectionToCache ?? EmptyCollection, DateTimeOffset.Now.AddSeconds(tfsCollectionCacheExpirationTimeoutSeconds));
            return collectionToCache;
        }

        /// <summary>
        /// Both URL comparisons ignore case, surrounding whitespace and trailing slashes, so "x/"
        /// and "X" match. Every enabled repository is tried against every profile on the Jira URL.
        /// Only profile and repository pairs on the same TFS URL trigger a collection lookup, which
        /// may call TFS on a cache miss. The repository's collection is compared without case
        /// against the Value of the cached pair. Distinct keeps a profile once even when several
        /// repositories match it. The list is empty when nothing matches.
        /// </summary>
        public IList<SyncProfile> GetMatchingProfilesFor(JiraCheckinsScanConfig jiraCheckinsScanConfig, CancellationToken cancellationToken)
        {
            var profiles = syncProfileService.GetAll(cancellationToken)
                .Where(syncProfile => syncProfile.State == SyncProfileState.Enabled)
                .Where(
                    syncProfile =>
                        string.Equals(WithoutTrailingSlashes(jiraCheckinsScanConfig.JiraUrl), WithoutTrailingSlashes(syncProfile.JiraUrl),
                            StringComparison.InvariantCultureIgnoreCase))
                .SelectMany(syncProfile => jiraCheckinsScanConfig.RepoConfigs, (syncProfile, repo) => new { syncProfile, repo })
                .Where(profileRepoTuple => profileRepoTuple.repo.Enabled)
                .Where(profileRepoTuple => string.Equals(WithoutTrailingSlashes(profileRepoTuple.repo.Url), WithoutTrailingSlashes(profileRepoTuple.syncProfile.TfsUrl), StringComparison.InvariantCultureIgnoreCase))
                .Select(profileRepoTuple => new
                {
                    profileRepoTuple.repo,
                    profileRepoTuple.syncProfile,
                    collection = GetProjectCollection(profileRepoTuple.syncProfile)
                })
                .Where(profileRepoAndCollection => profileRepoAndCollection.collection.HasValue)
                .Where(profileRepoAndCollection => string.Equals(profileRepoAndCollection.repo.Collection, profileRepoAndCollection.collection.Value.Value, StringComparison.InvariantCultureIgnoreCase))
                .Select(profileRepoAndCollection => profileRepoAndCollection.syncProfile)
                .Distinct()
                .ToList();

            Log.DebugFormat("There are {0} matching profiles for JIRA {1}", profiles.Count ,jiraCheckinsScanConfig.JiraUrl );
            return profiles;
        }

        /// <summary>
        /// Trims whitespace, then strips every trailing slash, so "a//" becomes "a". A url made
        /// only of slashes becomes empty, and a null url throws.
        /// </summary>
        private static string WithoutTrailingSlashes(string url)
        {
            var returnValue = url.Trim();
            while (returnValue.EndsWith("/"))
            {
                returnValue = returnValue.Substring(0, returnValue.Length - 1);
            }

            return returnValue;
        }
    }
}
