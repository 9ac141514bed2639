/*
 * Builds a SynchronizationContext from a profile and a Jira field metadata dictionary, like the
 * one IJiraService.GetCachedFieldsMetadata returns.
 */
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization;
using System.Collections.Generic;

namespace synchronizer.Services
{
    public interface ISynchronizationContextFactory
    {
        SynchronizationContext Create(SyncProfile syncProfile, Dictionary<string, JiraFieldMeta> cachedJiraFieldsMetadata);
    }
}
