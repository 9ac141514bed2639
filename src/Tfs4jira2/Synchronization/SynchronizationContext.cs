/*
 * Bundles the per-run state that synchronization steps use: the profile, the sync profile derived
 * from it, Jira field metadata and a TFS connector that the constructor creates. Disposing the
 * context disposes that connector, so the context owns it.
 */
using System;
using System.Collections.Generic;
using synchronizer.Connectors;
using synchronizer.Connectors.Tfs;
using synchronizer.Domain;
using synchronizer.Domain.Entity;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class SynchronizationContext : IDisposable
    {
        public virtual SynchronizationProfile SynchronizationProfile { get; }
        public virtual SyncProfile SyncProfile { get; }
        public virtual IDictionary<string, JiraFieldMeta> FieldsMetadata { get; }

        public virtual TfsConnector TfsConnector { get; }

        /// <summary>
        /// Sets nothing, so every property stays null unless a subclass overrides the virtual
        /// getters.
        /// </summary>
        [Obsolete("Test purpose")] public SynchronizationContext() {}

        public SynchronizationContext(SynchronizationProfile synchronizationProfile, IDictionary<string, JiraFieldMeta> fieldsMetadata)
        {
            SynchronizationProfile = synchronizationProfile;
            SyncProfile = synchronizationProfile.YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime();
            TfsConnector = ConnectorFactory.CreateTfsConnector(synchronizationProfile);
            FieldsMetadata = fieldsMetadata;
        }
        public void Dispose()
        {
            TfsConnector.Dispose();
        }
    }
}
