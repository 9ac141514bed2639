/*
 * Assembles the REST-based TFS connector. One SafeVssConnection is created from the profile's
 * credentials, and the work item, project and graph clients taken from it feed every source and
 * sink that the getters hand out. The constructor resolves the profile's project before building
 * anything that needs its name, so a missing project stops construction. The getters return the
 * same instances for the connector's lifetime, and Dispose releases the connection, the work item
 * and project clients and the items sink.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using synchronizer.Connectors.Generic;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sinks;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using synchronizer.Connectors.Tfs.Rest.Sinks;
using synchronizer.Connectors.Tfs.Rest.Sources;
using synchronizer.Connectors.Tfs.Soap;
using synchronizer.Connectors.Tfs.Sources;
using synchronizer.Domain;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.DelegatedAuthorization.WebApi;
using Microsoft.VisualStudio.Services.Graph.Client;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using synchronizer.Connectors.Tfs.Rest.Sources.IterationPathSource;
using synchronizer.Connectors.Tfs.Sources.Users;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Rest.Sources.Links;
using synchronizer.Connectors.Tfs.Rest.Sources.Users;
using synchronizer.Connectors.Tfs.Sources.Links;

namespace synchronizer.Connectors.Tfs.Rest
{
    public class TfsRestConnector : TfsConnector
    {
        /// <summary>
        /// Owns the connection from which all the HTTP clients below are obtained, and is disposed
        /// in Dispose.
        /// </summary>
        private readonly SafeVssConnection safeVssConnection;
        private readonly ProjectHttpClient projectHttpClient;
        /// <summary>
        /// Shared by the items sink, the attachment source, the link types source and the sprint
        /// source.
        /// </summary>
        private readonly WorkItemTrackingHttpClient workItemHttpClient;
        private readonly TfsRestItemsSource tfsRestItemsSource;
        private readonly TfsRestItemsSink tfsRestItemsSink;
        private readonly TfsRestProjectsSource tfsRestProjectsSource;
        private readonly ITfsUsersSynchronizationSource tfsRestTfsUsersSource;
        private readonly TfsRestAttachmentSource tfsRestAttachmentSource;
        private readonly ISprintSource tfsRestSprintSource;
        private readonly TfsRestLinkTypesSynchronizationSource tfsRestLinkTypesSynchronizationSource;

        public TfsRestConnector(
            SynchronizationProfile synchronizationProfile,
            IFetchableFactory fetchableFactory,
            TfsRestConnectionFactory tfsRestConnectionFactory)
        {
            if (synchronizationProfile == null)
            {
                throw new ArgumentNullException(nameof(synchronizationProfile));
            }

            if (fetchableFactory == null)
            {
                throw new ArgumentNullException(nameof(fetchableFactory));
            }

            if (tfsRestConnectionFactory == null)
            {
                throw new ArgumentNullException(nameof(tfsRestConnectionFactory));
            }

            // Creation happens after all null checks, so a null argument never leaves a half-built
            // connection.
            safeVssConnection = tfsRestConnectionFactory.Create(synchronizationProfile.TfsCredentials);
            workItemHttpClient = safeVssConnection.GetClient<WorkItemTrackingHttpClient>();
            projectHttpClient = safeVssConnection.GetClient<ProjectHttpClient>();

            tfsRestProjectsSource = new TfsRestProjectsSource(projectHttpClient);
            // The profile's TfsProject is looked up by id, and only the resulting project's name
            // is passed on to the items source.
            var project = tfsRestProjectsSource.GetProjectById(synchronizationProfile.TfsProject);

            if (project == null)
            {
                // Construction stops here when the lookup returns null, before any items source or
                // sink exists.
                throw new ArgumentNullException($"Project {synchronizationProfile.TfsProject} was not found!");
            }

            var projectName = project.Name;
            tfsRestItemsSource = new TfsRestItemsSource(synchronizationProfile, fetchableFactory,
                safeVssConnection, projectName);
            tfsRestItemsSink = new TfsRestItemsSink(workItemHttpClient, synchronizationProfile);

            // The graph client is used only by the users source.
            var graphHttpClient = safeVssConnection.GetClient<GraphHttpClient>();
            tfsRestTfsUsersSource = new TfsRestUsersSynchronizationSource(graphHttpClient);
            tfsRestAttachmentSource = new TfsRestAttachmentSource(workItemHttpClient);
            tfsRestLinkTypesSynchronizationSource = new TfsRestLinkTypesSynchronizationSource(workItemHttpClient);
            tfsRestSprintSource = new TfsRestIterationPathSyncSource(workItemHttpClient);
        }

        /// <summary>
        /// Each getter returns the instance built in the constructor, so repeated calls share
        /// state.
        /// </summary>
        public IItemsSource GetItemsSource() => tfsRestItemsSource;

        public IProjectsSource GetProjectsSource() => tfsRestProjectsSource;

        public IItemsSink GetItemsSink() => tfsRestItemsSink;

        public ITfsUsersSynchronizationSource GetUsersSource() => tfsRestTfsUsersSource;

        public IAttachmentSource GetAttachmentSource() => tfsRestAttachmentSource;

        public ITfsLinkTypesSynchronizationSource GetLinkTypesSource() => tfsRestLinkTypesSynchronizationSource;

        public ISprintSource GetSprintSource() => tfsRestSprintSource;

        /// <summary>
        /// Disposal runs in this fixed order, and an exception from any call stops the remaining
        /// ones.
        /// </summary>
        public void Dispose()
        {
            safeVssConnection.Dispose();
            workItemHttpClient.Dispose();
            tfsRestItemsSink.Dispose();
            projectHttpClient.Dispose();
        }
    }
}
