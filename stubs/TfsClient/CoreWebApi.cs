// Stands in for the TFS / Azure DevOps client library (Microsoft.TeamFoundation.Core.WebApi): the project and
// project collection REST clients.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;

namespace Microsoft.TeamFoundation.Core.WebApi
{
    public class ProjectHttpClient : VssHttpClientBase
    {
        public ProjectHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        /// <summary>One page of the collection's projects; ContinuationToken is null on the last page.</summary>
        public async Task<IPagedList<TeamProjectReference>> GetProjects(string continuationToken = null)
        {
            // Only a continuation token is taken here. The library's GetProjects also accepts
            // state, top and skip filters and sends them as query parameters.
            var path = "_apis/projects" + (continuationToken == null ? "" : "?continuationToken=" + RestTransport.Escape(continuationToken));
            string next = null;
            var json = await Rest.SendAsync(HttpMethod.Get, path, (HttpContent)null, CancellationToken.None,
                onResponse: response => next = response.Headers.TryGetValues("x-ms-continuationtoken", out var values) ? values.FirstOrDefault() : null)
                .ConfigureAwait(false);
            return new PagedList<TeamProjectReference>(RestTransport.ValueList<TeamProjectReference>(json), string.IsNullOrEmpty(next) ? null : next);
        }
    }

    public class ProjectCollectionHttpClient : VssHttpClientBase
    {
        public ProjectCollectionHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        public async Task<IEnumerable<TeamProjectCollectionReference>> GetProjectCollections()
        {
            return await Rest.GetListAsync<TeamProjectCollectionReference>("_apis/projectCollections", CancellationToken.None).ConfigureAwait(false);
        }
    }

    public class TeamProjectReference
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class TeamProjectCollectionReference
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
