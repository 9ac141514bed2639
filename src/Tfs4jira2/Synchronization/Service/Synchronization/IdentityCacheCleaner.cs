/*
 * Prunes the shared static TFS identity cache for the profile's TFS collection, passing a one-hour
 * time span.
 */
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Mapping;
using System;

namespace synchronizer.Tfs4jira2.Synchronization.Service.Synchronization
{
    public class IdentityCacheCleaner
    {
        public virtual void PruneCache(SyncProfile syncProfile)
        {
            TfsIdentityCaster.Cache.prune(syncProfile.TfsCollection, new TimeSpan(1, 0, 0));
        }
    }
}
