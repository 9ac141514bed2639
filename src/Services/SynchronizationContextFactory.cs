/*
 * Creates a new SynchronizationContext per call by wrapping the SyncProfile entity in a
 * SynchronizationProfile and passing the given Jira field metadata dictionary along with it.
 */
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization;
using static synchronizer.Tfs4jira2.Synchronization.Sources.JiraSource;
using System.Collections.Generic;

namespace synchronizer.Services
{
    public class SynchronizationContextFactory : ISynchronizationContextFactory
    {
        public SynchronizationContext Create(SyncProfile syncProfile, Dictionary<string, JiraFieldMeta> cachedJiraFieldsMetadata)
        {
            return new SynchronizationContext(new SynchronizationProfile(syncProfile), cachedJiraFieldsMetadata);
        }
    }
}
