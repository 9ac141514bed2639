/*
 * Opens the TFS work item store for one project collection. The caller supplies either an existing
 * configuration server or a profile whose credentials are used to connect. The store is resolved
 * once in the constructor and exposed through WorkItemStore.
 */
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System;
using System.Linq;

namespace synchronizer.Tfs4jira2.Synchronization.Sources.Tfs
{
    public class TfsWorkItemStore
    {
        public WorkItemStore WorkItemStore { get; private set; }

        public TfsWorkItemStore(string tfsCollectionGuid, TfsConfigurationServer tfsConfigurationServer)
        {
            ConfigureWorkItemStore(tfsCollectionGuid, tfsConfigurationServer);
        }

        /// <summary>
        /// Opens the store of the profile's collection, connecting with the profile's credentials.
        /// </summary>
        public TfsWorkItemStore(synchronizer.Domain.SynchronizationProfile synchronizationProfile)
            : this(synchronizationProfile.TfsCollection, new synchronizer.Connectors.Tfs.Soap.TfsSoapConnectionFactory().Create(synchronizationProfile.TfsCredentials))
        {
        }

        private void ConfigureWorkItemStore(string tfsCollectionGuid, TfsConfigurationServer tfsConfigurationServer)
        {
            // The collection id must be a Guid string, because new Guid throws FormatException
            // otherwise. A collection that the server doesn't return ends in the exception below.
            var tfsTeamProjectCollection = tfsConfigurationServer.GetTeamProjectCollection(new Guid(tfsCollectionGuid));
            if (tfsTeamProjectCollection == null)
            {
                throw new Exception($"Cannot get project collection {tfsCollectionGuid} from TFS");
            }
            WorkItemStore = (WorkItemStore)tfsTeamProjectCollection.GetService(typeof(WorkItemStore));           
        }
    }
}
