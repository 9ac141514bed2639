/*
 * Manages check-in scan configurations and their TFS or Git repositories, starts scans, and
 * answers queries that link changesets to Jira issues. Configurations are looked up by Jira URL or
 * GUID, and repositories by a configuration GUID plus a repository GUID. Several methods take an
 * HttpRequestBase instead of typed arguments, some together with an ICryptoService. The interface
 * extends IConfigured.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using log4net.Appender;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;

namespace synchronizer.Services
{
    public interface ICheckinsScanningService : IConfigured
    {
        ICollection<JiraCheckinsScanConfig> GetAll();

        JiraCheckinsScanConfig FindForJiraUrl(string jiraUrl);

        /// <summary>
        /// Takes the GUID as a string, whereas Add returns a Guid value and Remove takes one.
        /// </summary>
        JiraCheckinsScanConfig FindFor(string guid);

        Guid Add(JiraCheckinsScanConfig config);

        void Remove(Guid guid);

        void Update(string guid, JiraCheckinsScanConfig config, bool updateCrypto);

        TfsRepository GetTfsRepo(string scanConfigGuid, string repositoryGuid);

        void AddTfsRepo(string scanConfigGuid, TfsRepository repositoryData);

        void UpdateTfsRepo(string scanConfigGuid, string repositoryGuid, TfsRepository updateData);

        /// <summary>
        /// This overload and several below it take their target details from an HttpRequestBase
        /// rather than from typed parameters.
        /// </summary>
        void DeleteTfsRepo(JiraCheckinsScanConfig config, System.Web.HttpRequestBase request);

        /// <summary>
        /// There are two TestTfsRepo overloads: one takes a configuration and a request, the other
        /// a repository object. Both return an untyped object.
        /// </summary>
        object TestTfsRepo(JiraCheckinsScanConfig config, System.Web.HttpRequestBase request);

        object TestTfsRepo(TfsRepository repo);

        void SetTfsRepoEnabled(JiraCheckinsScanConfig config, string guid, bool enabled);

        void ClearTfsRepo(JiraCheckinsScanConfig config, string guid);

        void MaybeRunAll();

        /// <summary>
        /// issueKeys is a single string, not a list. The flag limits results to changesets
        /// associated through a synchronized work item.
        /// </summary>
        Task<object> GetChangesetsForIssues(string jiraUrl, string issueKeys, bool onlyAssociatedThroughSyncedWorkItem, CancellationToken cancellationToken);

        object GetRepositories(string jiraUrl);

        object GetIssuesForChangesets(string jiraUrl, Guid repoGuid, string changeset);

        /// <summary>
        /// This overload takes a request and an ICryptoService instead of a Jira URL and issue
        /// keys.
        /// </summary>
        Task<object> GetChangesetsForIssues(System.Web.HttpRequestBase request, ICryptoService cryptoService, CancellationToken cancellationToken);

        Task<object> GetChangesetsAssociatedForIssues(System.Web.HttpRequestBase request, ICryptoService cryptoService, CancellationToken cancellationToken );

        object TestConnectionFromJira(System.Web.HttpRequestBase request, ICryptoService cryptoService);

        object RescanRevision(System.Web.HttpRequestBase request, ICryptoService cryptoService);

        /// <summary>
        /// Adds a repository to the configuration based on a sync profile; isGit chooses Git over
        /// TFS.
        /// </summary>
        void AddTfsRepoCopiedFrom(JiraCheckinsScanConfig config, SyncProfile syncProfile, bool isGit);

        void FetchCommitDetailsForAllRepositories();
    }
}
