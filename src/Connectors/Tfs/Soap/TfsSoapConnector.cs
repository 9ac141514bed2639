/*
 * Assembles the SOAP-side sources and sinks for one synchronization profile over a single
 * authenticated configuration server. The constructor connects, resolves the profile's project,
 * and only then builds the work item store. That store is shared by the items source, items sink,
 * attachment source, link types source and sprint source. The getters hand out these same
 * instances on every call.
 */
using System;
using Microsoft.TeamFoundation.Client;
using synchronizer.Connectors.Generic;
using synchronizer.Connectors.Generic.Sinks;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Connectors.Tfs.Soap.Sinks;
using synchronizer.Connectors.Tfs.Soap.Sources;
using synchronizer.Connectors.Tfs.Soap.Sources.Links;
using synchronizer.Connectors.Tfs.Soap.Sources.Users;
using synchronizer.Connectors.Tfs.Sources;
using synchronizer.Connectors.Tfs.Sources.Links;
using synchronizer.Connectors.Tfs.Sources.Users;
using synchronizer.Domain;
using synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;

namespace synchronizer.Connectors.Tfs.Soap
{
    public class TfsSoapConnector : TfsConnector, IConnector
    {
        private readonly TfsSoapItemsSink itemsSink;
        private readonly TfsSoapProjectsSource tfsSoapProjectsSource;
        private readonly TfsSoapItemsSource itemsSource;
        private readonly ITfsUsersSynchronizationSource tfsSoapTfsUsersSource;
        private readonly TfsSoapAttachmentSource tfsSoapAttachmentSource;
        private readonly ITfsLinkTypesSynchronizationSource tfsSoapLinkTypesSynchronizationSource;
        private readonly ISprintSource tfsSoapSprintSource;

        public TfsSoapConnector(SynchronizationProfile synchronizationProfile, TfsSoapConnectionFactory tfsSoapConnectionFactory)
        {
            var confServer = tfsSoapConnectionFactory.Create(synchronizationProfile.TfsCredentials);

            tfsSoapProjectsSource = new TfsSoapProjectsSource(synchronizationProfile.TfsCollection, confServer);
    
            // The profile's TfsProject is passed here as an id. If no project is found,
            // construction stops before any work item store is created.
            var tfsProject = tfsSoapProjectsSource.GetProjectById(synchronizationProfile.TfsProject);
            if (tfsProject == null)
            {
                throw new ArgumentNullException($"Project {synchronizationProfile.TfsProject} was not found!");
            }

            var workItemStore = new TfsWorkItemStore(synchronizationProfile.TfsCollection, confServer).WorkItemStore;

            var projectName = tfsProject.Name;
            // The items source receives the resolved project's name, not the id from the profile.
            itemsSource = new TfsSoapItemsSource(synchronizationProfile, workItemStore, projectName);
            itemsSink = new TfsSoapItemsSink(workItemStore);

            // The users source is given only the profile, not the connection or store opened
            // above.
            tfsSoapTfsUsersSource = new TfsSoapUsersSynchronizationSource(synchronizationProfile);
            tfsSoapAttachmentSource = new TfsSoapAttachmentSource(workItemStore);
            tfsSoapLinkTypesSynchronizationSource = new TfsSoapLinkTypesSynchronizationSource(workItemStore);
            tfsSoapSprintSource = new TfsSoapSprintSource(workItemStore);
        }

        public IItemsSource GetItemsSource() { return itemsSource; }

        public IItemsSink GetItemsSink() { return itemsSink; }

        public ITfsUsersSynchronizationSource GetUsersSource() { return tfsSoapTfsUsersSource; }

        public IAttachmentSource GetAttachmentSource() { return tfsSoapAttachmentSource; }

        public ISprintSource GetSprintSource() { return tfsSoapSprintSource; }

        public ITfsLinkTypesSynchronizationSource GetLinkTypesSource() { return tfsSoapLinkTypesSynchronizationSource; }

        public IProjectsSource GetProjectsSource() { return tfsSoapProjectsSource; }

        /// <summary>
        /// Only the items sink is disposed; the other sources and the configuration server are not
        /// released here.
        /// </summary>
        public void Dispose() => itemsSink.Dispose();
    }
}
