/*
 * Reads Git data from a TFS collection through its REST API: pushes, the commits of a push, single
 * commit details, repositories and branches. Each call builds a URL from the TfsRepository
 * settings and issues an authenticated GET through the injected IRestClient. The camelCase JSON is
 * deserialized with one shared serializer. Every public method except FetchRepositories first
 * resolves the repository id through UpdateRepositoryIdIfNotSet. That method can write GitRepoName
 * and GitRepoId back into the caller's TfsRepository, and it calls FetchRepositories itself.
 */
namespace synchronizer.Client
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Domain.scan;

    using Helpers;

    using log4net;

    using global::Unity;

    using Models.Git;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    public class TfsGitClient : ITfsGitClient
    {
        /// <summary>
        /// Passed as changeCount, so a commit-details request asks for at most 30 changes.
        /// </summary>
        private const int COMMIT_CHANGES = 30;

        /// <summary>
        /// "o" is the round-trip ISO 8601 format; its colons and offset sign are percent-escaped
        /// when placed in the query.
        /// </summary>
        private const string REST_DATE_FORMAT = "o";

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsGitClient));

        /// <summary>
        /// Shared by every call; its camel-case resolver matches the property naming used by the
        /// REST responses.
        /// </summary>
        private static readonly JsonSerializer _serializer = new JsonSerializer { ContractResolver = new CamelCasePropertyNamesContractResolver() };

        [Dependency]
        public IRestClient RestClient { get; set; }

        public IEnumerable<Push> FetchPushesList(TfsRepository tfsRepository, DateTime? newerThan, DateTime? olderThan = null, int pushesLimit = int.MaxValue)
        {
            this.UpdateRepositoryIdIfNotSet(tfsRepository);
            // A missing bound becomes an empty fromdate or todate value rather than being left out
            // of the URL.
            var fromDate = newerThan?.ToString(REST_DATE_FORMAT) ?? "";
            var toDate = olderThan?.ToString(REST_DATE_FORMAT) ?? "";

            // With the default pushesLimit, the query asks for $top=2147483647.
            var url = tfsRepository.Url.TrimEndingSlash() + $"{tfsRepository.GitRepoCollection}/_apis/git" + $"/repositories/{tfsRepository.GitRepoId}/pushes?fromdate={Uri.EscapeDataString(fromDate)}&todate={Uri.EscapeDataString(toDate)}&$top={pushesLimit}";
            Log.DebugFormat("Fetching pushes fromDate: {0}, toDate: {1}, pushesLimit: {2}", fromDate, toDate, pushesLimit);

            using (var reader = this.RestClient.Get(url, BasicAuth.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain)))
            {
                // A JSON null body deserializes to null, which yields an empty sequence.
                var vl = _serializer.Deserialize<ValueList<Push>>(reader);
                return vl != null ? vl.Value : Enumerable.Empty<Push>();
            }
        }

        public IEnumerable<Commit> FetchPushCommits(TfsRepository tfsRepository, string pushId)
        {
            this.UpdateRepositoryIdIfNotSet(tfsRepository);

            // includeCommits is given int.MaxValue, and the commits come back embedded in the
            // single push object.
            var url = tfsRepository.Url.TrimEndingSlash() + $"{tfsRepository.GitRepoCollection}/_apis/git" + $"/repositories/{tfsRepository.GitRepoId}/pushes/{pushId}?includeCommits={int.MaxValue}";

            using (var reader = this.RestClient.Get(url, BasicAuth.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain)))
            {
                var push = _serializer.Deserialize<Push>(reader);
                return push != null ? push.Commits : Enumerable.Empty<Commit>();
            }
        }

        public Commit FetchCommitDetails(TfsRepository tfsRepository, string commitId)
        {
            // Wraps the id in a new Commit so the overload below can fill it.
            return this.FetchCommitDetails(tfsRepository, new Commit { CommitId = commitId });
        }

        public Commit FetchCommitDetails(TfsRepository tfsRepository, Commit commit)
        {
            this.UpdateRepositoryIdIfNotSet(tfsRepository);

            var url = tfsRepository.Url.TrimEndingSlash() + $"{tfsRepository.GitRepoCollection}/_apis/git" +
                      $"/repositories/{tfsRepository.GitRepoId}/commits/{commit.CommitId}?changeCount={COMMIT_CHANGES}";

            using (var reader = this.RestClient.Get(url, BasicAuth.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain)))
            {
                // Populate fills the caller's commit in place, so the returned object is the same
                // instance that was passed in.
                _serializer.Populate(reader, commit);
                return commit;
            }
        }

        public IEnumerable<Repository> FetchRepositories(TfsRepository tfsRepository)
        {
            // No repository-id resolution happens here, because UpdateRepositoryIdIfNotSet depends
            // on this method.
            var url = tfsRepository.Url.TrimEndingSlash() + $"{tfsRepository.GitRepoCollection}/_apis/git/repositories";

            // return empty list if there are no git repositories
            try
            {
                using (var reader = this.RestClient.Get(url, BasicAuth.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain)))
                {
                    var vl = _serializer.Deserialize<ValueList<Repository>>(reader);
                    return vl != null ? vl.Value : Enumerable.Empty<Repository>();
                }
            }
            catch (Exceptions.HttpCommunicationException)
            {
                // rethrow communication exceptions
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is logged and turned into an empty list, including the plain
                // Exception RestClient raises when it cannot connect. A later id lookup then fails
                // with its own message.
                Log.Debug("Repository list cannot be retrieved", ex);
                return new List<Repository>();
            }
        }

        public IEnumerable<Branch> FetchBranchList(TfsRepository tfsRepository)
        {
            this.UpdateRepositoryIdIfNotSet(tfsRepository);

            var url = tfsRepository.Url.TrimEndingSlash() + $"{tfsRepository.GitRepoCollection}/_apis/git/repositories/{tfsRepository.GitRepoId}/refs/heads";

            using (var reader = this.RestClient.Get(url, BasicAuth.Create(tfsRepository.UserName, tfsRepository.Password, tfsRepository.Domain)))
            {
                var vl = _serializer.Deserialize<ValueList<Branch>>(reader);
                return vl != null ? vl.Value : Enumerable.Empty<Branch>();
            }
        }

        private void UpdateRepositoryIdIfNotSet(TfsRepository tfsRepository)
        {
            // Some old settings in DB contain only project name
            // Because we don't in which GitRepo that branch is located
            // we'll use this as default GitRepo name
            if (string.IsNullOrEmpty(tfsRepository.GitRepoName))
            {
                tfsRepository.GitRepoName = tfsRepository.GitProject;
            }
            // The lookup runs only while GitRepoId is empty; once the id is stored on the caller's
            // object, later calls skip this extra request. Matching is exact and case-sensitive on
            // both project and repository name, and the first match wins.
            if (string.IsNullOrEmpty(tfsRepository.GitRepoId))
            {
                Log.Debug("RepositoryId is not set, trying to get repositoryId by project name and Git repo name");
                var repo = this.FetchRepositories(tfsRepository)
                    .FirstOrDefault(gitRepo => gitRepo.ProjectName == tfsRepository.GitProject && gitRepo.Name == tfsRepository.GitRepoName);
                if (repo == null)
                {
                    throw new Exception($"Can't find Git repository Id with name \"{tfsRepository.GitRepoName}\" in project \"{tfsRepository.GitProject}\"");
                }

                tfsRepository.GitRepoId = repo.Id;
            }
        }
    }
}
