/*
 * Lists TFS team projects as TfsProject objects, either through a ProjectHttpClient given at
 * construction or through a connection opened from credentials on each call. Each instance has
 * only one of the two set, depending on which constructor was used, and GetProjects uses the
 * client when it is present. Projects are read page by page until the server stops returning a
 * continuation token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Models.Links;
using Microsoft.TeamFoundation.Core.WebApi;

namespace synchronizer.Connectors.Tfs.Rest.Sources
{
    public class TfsRestProjectsSource : IProjectsSource
    {
        private readonly TfsCredentials tfsCredentials;
        private readonly ProjectHttpClient projectHttpClient;

        public TfsRestProjectsSource(TfsCredentials tfsCredentials)
        {
            if (tfsCredentials == null)
            {
                throw new ArgumentNullException(nameof(tfsCredentials));
            }

            this.tfsCredentials = tfsCredentials;
        }

        public TfsRestProjectsSource(ProjectHttpClient projectHttpClient)
        {
            if (projectHttpClient == null)
            {
                throw new ArgumentNullException(nameof(projectHttpClient));
            }

            this.projectHttpClient = projectHttpClient;
        }

        public IEnumerable<IProject> GetProjects()
        {

            // A client given at construction takes precedence; the credentials path runs only when
            // the other constructor was used.
            if (projectHttpClient != null)
            {
                return GetProjects(projectHttpClient);
            }

            var safeVssConnectionFactory = new TfsRestConnectionFactory();

            using (var safeVssConnection = safeVssConnectionFactory.Create(tfsCredentials))
            {
                var providedProjectHttpClient = safeVssConnection.GetClient<ProjectHttpClient>();
                return GetProjects(providedProjectHttpClient);
            }
        }

        /// <summary>
        /// Fetches the full project list on every call and compares ids as strings, such as a Guid
        /// rendered by ToString; returns null when no id matches.
        /// </summary>
        public IProject GetProjectById(string projectIdToFind)
        {
            return GetProjects().FirstOrDefault(project => project.Id.Equals(projectIdToFind));
        }

        private List<IProject> GetProjects(ProjectHttpClient providedProjectHttpClient)
        {
            var result = new List<IProject>();

            // Starts as null so the first request passes a null continuation token and gets the
            // first page.
            Microsoft.VisualStudio.Services.WebApi.IPagedList<TeamProjectReference> response = null;
            do
            {
                var continuationToken = response?.ContinuationToken;
                response = providedProjectHttpClient.GetProjects(continuationToken: continuationToken).Result;

                var projects = response.Select(project => new TfsProject(project.Id.ToString(), project.Name));

                // Loops while the last page carried a token; a first page with no token ends after
                // one request.
                result.AddRange(projects);
            } while (response.ContinuationToken != null);

            return result;
        }
    }
}
