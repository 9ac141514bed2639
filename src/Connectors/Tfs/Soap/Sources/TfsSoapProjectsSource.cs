/*
 * Lists the team projects of one collection as TfsProject objects read from the TFS catalog. It
 * holds a configuration server and a collection GUID string. Each GetProjects call parses the
 * GUID, gets that collection, and queries the collection's catalog for its direct TeamProject
 * children. It maps each child to a TfsProject built from the child's ProjectId property and its
 * display name. GetProjectById runs a fresh query each time and searches the results linearly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Utils;

namespace synchronizer.Connectors.Tfs.Soap.Sources {
    public class TfsSoapProjectsSource : IProjectsSource {

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapProjectsSource));
        private readonly string tfsCollectionGuid;
        private readonly TfsConfigurationServer tfsConfigurationServer;

        public TfsSoapProjectsSource(string tfsCollectionGuid, TfsConfigurationServer tfsConfigurationServer) {
            this.tfsCollectionGuid = tfsCollectionGuid;
            this.tfsConfigurationServer = tfsConfigurationServer;
        }

        public IEnumerable<IProject> GetProjects() {
            return GetTfsProjectsFrom(tfsConfigurationServer);
        }

        public IProject GetProjectById(string projectIdToFind) {
            // The comparison against each project's Id is exact and case-sensitive. The method
            // returns null when no project matches.
            return GetProjects().FirstOrDefault(project => project.Id.Equals(projectIdToFind));
        }

        private IEnumerable<IProject> GetTfsProjectsFrom(TfsConfigurationServer cfgs) {
            // Parsing happens on every call rather than in the constructor, so a malformed GUID
            // string throws FormatException only when projects are first requested.
            var collectionGuid = Guid.Parse(tfsCollectionGuid);
            Log.Debug($"Get tfs project from {collectionGuid}");
            Preconditions.checkNotNull(cfgs, "cfgs shouldn't be null");
            Preconditions.checkNotNull(collectionGuid, "collectionGuid shouldn't be null");
            var projectTeamCollection = cfgs.GetTeamProjectCollection(collectionGuid);
            var projects = GetCatalogOfTeamProjectsFromCollection(projectTeamCollection);
            Preconditions.checkNotNull(projects, "projects shouldn't be null");
            // Select is lazy, so the null checks and the TfsProject construction run only when the
            // caller enumerates the result. Each enumeration maps the same catalog node collection
            // again.
            return projects.Select(project => {
                Preconditions.checkNotNull(project, "project shouldn't be null");
                Preconditions.checkNotNull(project.Resource, "project.Resource shouldn't be null");
 
                return new TfsProject(project.Resource.Properties["ProjectId"], project.Resource.DisplayName);
            });
        }

        private ReadOnlyCollection<CatalogNode> GetCatalogOfTeamProjectsFromCollection(
            TfsTeamProjectCollection teamProjectCollection) {
            Preconditions.checkNotNull(teamProjectCollection, "teamProjectCollection shouldn't be null");

            // Because recursive is false, only the direct TeamProject children of the collection
            // node are returned.
            var projects = teamProjectCollection.CatalogNode.QueryChildren(new[] {
                CatalogResourceTypes.TeamProject
            }, false, CatalogQueryOptions.None);
            return projects;
        }
    }
}
