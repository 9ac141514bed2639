/*
 * Keeps an index of version-control check-ins, both TFVC changesets and Git commits, for each Jira
 * scan configuration, and answers plugin requests for the check-ins linked to issues. The
 * configuration methods each open a short-lived SynchronizerDbContext to add, update, clear or
 * remove scan configs and their repositories. MaybeRunAll runs at most once a minute and walks
 * every enabled repository. TFVC repositories are read in ScanSize-sized revision batches. Git
 * repositories first record commit ids as GitCommitIndexItem rows, and
 * FetchCommitDetailsForAllRepositories later fetches the details for those rows in parallel.
 * Request handlers decrypt the posted data with the config's CryptoKey, load change sets through
 * stored IssueHits or through a synchronized work item's links, and return the rendered result
 * encrypted with the same key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Client;
using synchronizer.Connectors;
using synchronizer.Connectors.Tfs;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Sources;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Exceptions.CheckinsExceptions;
using synchronizer.Helpers;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Models.Git;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using Microsoft.VisualStudio.Services.Common;
using Unity;
using synchronizer.Services.Checkins;

namespace synchronizer.Services
{
    /// <summary>
    /// Serves both the plugin-facing API and the background scans. The two locks are instance
    /// fields, so they serialize only calls made on the same instance.
    /// </summary>
    public class CheckinsScanningService : ICheckinsScanningService, IConfigured
    {
        /// <summary>
        /// Unity fills the properties marked [Dependency] after it builds the object, so they are
        /// not yet set while the object is being constructed.
        /// </summary>
        [Dependency]
        public ITfsGitScanningService TfsGitScanningService { get; set; }
        [Dependency]
        public ITfsGitClient TfsGitClient { get; set; }
        [Dependency]
        public ICryptoService CryptoService { get; set; }
        #region Properties

        // ------------------------------------------------------------------------------------------
        // Model/configuration
        // ---
        public ITfsService TfsService { get; set; }

        public ISyncProfileService SyncProfileService { get; set; }

        public JiraService JiraService { get; set; }

        public AssociatedCheckins AssociatedCheckins { get; set; }

        public TfsProjectCollectionSourceFactory TfsProjectCollectionSourceFactory { get; set; }

        #endregion

        public IApplicationSettingsService ApplicationSettingsService;

        #region Plugin API

        /// <summary>
        /// Returns every scan config with RepoConfigs loaded eagerly. The Include matters because
        /// the context is disposed before callers read the list, so the repositories could not be
        /// loaded later through it.
        /// </summary>
        public ICollection<JiraCheckinsScanConfig> GetAll()
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                return context.Configs
                    .Select(p => p)
                    .Include(p => p.RepoConfigs)
                    .ToList();
            }
        }

        /// <summary>
        /// Strips trailing slashes from the argument only, then compares it exactly with the stored
        /// JiraUrl, so a stored value ending in '/' never matches. For example, 'base/' and
        /// 'base//' both search for 'base'. RepoConfigs is included for the same disposed-context
        /// reason as in GetAll. The method is virtual, so a subclass can replace the lookup.
        /// </summary>
        public virtual JiraCheckinsScanConfig FindForJiraUrl(string jiraUrl)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                string normalizedUrl = Normalized(jiraUrl);
                return (context.Configs.Where(config => config.JiraUrl.Equals(normalizedUrl))
                    .Include(config => config.RepoConfigs)).FirstOrDefault();
            }
        }

        /// <summary>
        /// Returns the config with this Guid string, or null. RepoConfigs is not included.
        /// </summary>
        public JiraCheckinsScanConfig FindFor(string guid)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                return GetInternal(guid, context);
            }
        }

        /// <summary>
        /// Shared lookup for the mutating methods. It returns an entity tracked by the caller's
        /// context, so that context's SaveChanges persists the edits made to it.
        /// </summary>
        private static JiraCheckinsScanConfig GetInternal(string guid, SynchronizerDbContext context)
        {
            return context.Configs.Where(p => p.Guid.Equals(new Guid(guid))).FirstOrDefault();
        }

        /// <summary>
        /// Assigns a fresh Guid, overwriting any Guid already set on the argument, and makes sure
        /// RepoConfigs is not null. It then inserts and saves the config. The returned Guid is the
        /// key that the other methods take as a string.
        /// </summary>
        public Guid Add(JiraCheckinsScanConfig config)
        {
            Guid guid = Guid.NewGuid();
            config.Guid = guid;
            if (config.RepoConfigs == null)
            {
                config.RepoConfigs = new List<TfsRepository>();
            }
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                context.Configs.Add(config);
                context.SaveChanges();
            }
            return guid;
        }

        /// <summary>
        /// Copies only JiraUrl, and CryptoKey when updateCrypto is true, onto the stored config;
        /// repositories and all other fields stay as they are. Throws when no config has this Guid.
        /// </summary>
        public void Update(string guid, JiraCheckinsScanConfig config, bool updateCrypto)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                var foundConfig = GetInternal(guid, context);
                if (foundConfig == null)
                {
                    throw new Exception("Not found");
                }
                foundConfig.JiraUrl = config.JiraUrl;
                if (updateCrypto)
                {
                    foundConfig.CryptoKey = config.CryptoKey;
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Deletes the config row, and throws when no such row exists.
        /// </summary>
        public void Remove(Guid guid)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                var foundConfig = GetInternal(guid.ToString(), context);
                if (foundConfig == null)
                {
                    throw new Exception("Not found");
                }
                context.Configs.Remove(foundConfig);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Adds a new repository to a config and sets its scan cursor to StartRevision, so the
        /// first TFVC batch starts there. Validate runs before the entity is attached. The entity
        /// is then added both to the config's collection and to the Repositories set, and one
        /// SaveChanges stores it.
        /// </summary>
        public void AddTfsRepo(string scanConfigGuid, TfsRepository repository)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                var config = GetInternal(scanConfigGuid, context);
                if (config == null)
                {
                    throw new Exception("Not found");
                }
                if (config.RepoConfigs == null)
                {
                    config.RepoConfigs = new List<TfsRepository>();
                }
                repository.LastScannedRevision = repository.StartRevision;
                repository.LastScanUtc = DateTime.Now.AddMinutes(-1); //some safe 1 min back value for cron job (next job can start exactly when previous one ends)
                repository.Enabled = true;
                repository.Validate();
                config.RepoConfigs.Add(repository);
                context.Repositories.Add(repository);

                context.SaveChanges();
            }
        }


        /// <summary>
        /// Creates a repository entry from an existing synchronization profile. For Git, a
        /// connector built from the profile resolves the TFS project by the profile's TfsProject,
        /// and that project is passed to the TfsRepository constructor. For TFVC the project stays
        /// null.
        /// </summary>
        public void AddTfsRepoCopiedFrom(JiraCheckinsScanConfig config, SyncProfile syncProfile, bool isGit)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                var theConfig = GetInternal(config.Guid.ToString(), context);
                if (theConfig == null)
                {
                    throw new Exception("Not found");
                }
                if (theConfig.RepoConfigs == null)
                {
                    theConfig.RepoConfigs = new List<TfsRepository>();
                }

                IProject project = null;
                if (isGit)
                {
                    var synchronizationProfile = new SynchronizationProfile(syncProfile);
                    var connector = ConnectorFactory.CreateTfsConnector(synchronizationProfile);
                    var projectSource = connector.GetProjectsSource();
                    project = projectSource.GetProjectById(syncProfile.TfsProject);
                }
                TfsRepository repositoryCopy = new TfsRepository(syncProfile, isGit, project);
                context.Repositories.Add(repositoryCopy);
                theConfig.RepoConfigs.Add(repositoryCopy);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Finds the repository inside the config by comparing its Guid string with repositoryGuid
        /// exactly. Guid.ToString yields lowercase hyphenated text, so an uppercase or
        /// brace-wrapped id does not match and NotFound is thrown. Changes are applied with
        /// UpdateWith and checked with Validate before saving.
        /// </summary>
        public void UpdateTfsRepo(string scanConfigGuid, string repositoryGuid, TfsRepository updateData)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig config = GetInternal(scanConfigGuid, context);
                if (config == null)
                {
                    throw new Exception("Not found");
                }
                TfsRepository updated = config.RepoConfigs.Find(r => Object.Equals(r.Guid.ToString(), repositoryGuid));
                if (updated == null)
                {
                    throw NotFound(repositoryGuid);
                }
                updated.UpdateWith(updateData);
                updated.Validate();
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Read-only counterpart of UpdateTfsRepo, with the same exact-string Guid match. The
        /// returned entity is no longer tracked once the context is disposed.
        /// </summary>
        public TfsRepository GetTfsRepo(string scanConfigGuid, string repositoryGuid)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig config = GetInternal(scanConfigGuid, context);
                if (config == null)
                {
                    throw new Exception("Not found");
                }
                TfsRepository repository = config.RepoConfigs.Find(r => Object.Equals(r.Guid.ToString(), repositoryGuid));
                if (repository == null)
                {
                    throw NotFound(repositoryGuid);
                }
                return repository;
            }
        }

        /// <summary>
        /// Reads the repository id from the posted form field repoGuid. ClearTfsRepo runs first in
        /// its own context and saves, deleting the repository's change sets, hits and index items.
        /// Only then is the repository unlinked from the config, removed, and saved in this
        /// context.
        /// </summary>
        public void DeleteTfsRepo(JiraCheckinsScanConfig config, HttpRequestBase request)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig foundConfig = GetInternal(config.Guid.ToString(), context);
                if (foundConfig == null)
                {
                    throw new Exception("Not found");
                }
                string repoGuid = request.Form["repoGuid"];
                TfsRepository repo = foundConfig.RepoConfigs.Find(r => r.Guid.ToString().Equals(repoGuid));
                if (repo == null)
                {
                    throw NotFound(repoGuid);
                }
                ClearTfsRepo(config, repoGuid);
                foundConfig.RepoConfigs.Remove(repo);
                context.Repositories.Remove(repo);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Turns scanning on or off for one repository. Disabling also sets IsCloneInProgress to
        /// false; enabling leaves that flag unchanged.
        /// </summary>
        public void SetTfsRepoEnabled(JiraCheckinsScanConfig config, string guid, bool enabled)
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig foundConfig = GetInternal(config.Guid.ToString(), context);
                if (foundConfig == null)
                {
                    throw new Exception("Not found");
                }
                TfsRepository foundRepo = foundConfig.RepoConfigs.Find(r => r.Guid.ToString().Equals(guid));
                if (foundRepo == null)
                {
                    throw NotFound(guid);
                }
                foundRepo.Enabled = enabled;
                if (!foundRepo.Enabled)
                {
                    foundRepo.IsCloneInProgress = false;
                }
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Resets a repository to an unscanned state. It deletes the repository's change sets,
        /// issue hits, project hits and Git index items, moves the TFVC cursor back to
        /// StartRevision, and sets both Git push bounds to the current UTC time, so later Git scans
        /// start from the present. Automatic change detection is off for the bulk removals, so
        /// DetectChanges is called explicitly before SaveChanges; without that call the edited
        /// repository fields would not be saved.
        /// </summary>
        public void ClearTfsRepo(JiraCheckinsScanConfig config, string guid)
        {
            using (var context = SyncProfileService.GetContext())
            {
                context.Configuration.AutoDetectChangesEnabled = false;
                JiraCheckinsScanConfig foundConfig = GetInternal(config.Guid.ToString(), context);
                if (foundConfig == null)
                {
                    throw new Exception("Not found");
                }
                var repo = foundConfig.RepoConfigs.Find(r => r.Guid.ToString().Equals(guid));
                if (repo == null)
                {
                    throw NotFound(guid);
                }
                // Each RemoveRange loads the matching rows into the context and marks them
                // deleted; nothing reaches the database until SaveChanges.
                context.ChangeSets.RemoveRange(context.ChangeSets.Where(cs => cs.TfsRepository.Guid == repo.Guid));
                context.IssueHits.RemoveRange(context.IssueHits.Where(hit => hit.RepositoryGuid == repo.Guid));
                context.ProjectHits.RemoveRange(context.ProjectHits.Where(hit => hit.RepositoryGuid == repo.Guid));
                context.GitCommitIndexItems.RemoveRange(context.GitCommitIndexItems.Where(item => item.TfsRepository.Guid == repo.Guid));

                repo.LastScannedRevision = repo.StartRevision;
                repo.LastScanUtc = DateTime.Now.AddMinutes(-1); //some safe 1 min back value for cron job (next job can start exactly when previous one ends)
                repo.OldestScannedItemUtc = DateTime.UtcNow;
                repo.LatestScannedItemUtc = repo.OldestScannedItemUtc;
                repo.IsCloneInProgress = false;
                // ReSharper disable once PossibleNullReferenceException
                context.ChangeTracker.DetectChanges();

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Finds the repository named by the form field repoGuid, then tests it after the context
        /// is closed, using only fields already loaded on the entity.
        /// </summary>
        public dynamic TestTfsRepo(JiraCheckinsScanConfig config, HttpRequestBase request)
        {
            TfsRepository repo;
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig foundConfig = GetInternal(config.Guid.ToString(), context);
                if (foundConfig == null)
                {
                    throw new Exception("Not found");
                }
                string repoGuid = request.Form["repoGuid"];
                repo = foundConfig.RepoConfigs.Find(r => r.Guid.ToString().Equals(repoGuid));
                if (repo == null)
                {
                    throw NotFound(repoGuid);
                }
            }

            return TestTfsRepo(repo);
        }

        /// <summary>
        /// Checks that the repository answers. GetTfsCollectionKey runs first for both kinds, so an
        /// unknown collection throws even for a Git repository. Git returns the branch count as
        /// version, with showLastChangeSets true. TFVC returns the latest changeset id as version,
        /// with showLastChangeSets false.
        /// </summary>
        public dynamic TestTfsRepo(TfsRepository repo)
        {
            string key = GetTfsCollectionKey(repo);
            if (repo.GitRepo)
            {
                var branches = TfsGitClient.FetchBranchList(repo);
                return new
                {
                    success = true,
                    version = branches.Count(),
                    showLastChangeSets = true
                };
            }

            // and rest for Tfs

            int latestChangeset = TfsService.GetLatestChangesetId(repo, key);
            return new
            {
                success = true,
                version = latestChangeset,
                showLastChangeSets = false
            };
        }


        /// <summary>
        /// Plain-object variant of the change-set query. It looks up the config by URL, takes
        /// issueKeys as a comma-separated list, and, unlike the request-based overloads, neither
        /// decrypts the input nor encrypts the result.
        /// </summary>
        public async Task<dynamic> GetChangesetsForIssues(string jiraUrl, string issueKeys, bool onlyAssociatedThroughSyncedWorkItem, CancellationToken cancellationToken)
        {
            JiraCheckinsScanConfig config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw ConfigNotFound(jiraUrl);
            }
            var chsets = await LoadChangesetsForIssues(issueKeys, config, onlyAssociatedThroughSyncedWorkItem, cancellationToken);
            return new { result = true, changeSets = RenderChangeSets(config.RepoConfigs, chsets) };
        }

        /// <summary>
        /// Lists the config's repositories with the same fields that RenderChangeSets sends. A null
        /// RepoConfigs gives an empty list.
        /// </summary>
        public dynamic GetRepositories(string jiraUrl)
        {
            JiraCheckinsScanConfig config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw ConfigNotFound(jiraUrl);
            }
            List<dynamic> repos = new List<dynamic>();
            if (config.RepoConfigs != null)
            {
                foreach (TfsRepository r in config.RepoConfigs)
                {
                    repos.Add(new
                    {
                        guid = r.Guid,
                        url = r.Url,
                        isGit = r.GitRepo,
                        displayName = r.DisplayName,
                    });
                }
            }
            return new { result = true, repositories = repos };
        }

        /// <summary>
        /// Rebuilds one changeset from TFS by its number without purging or saving, since both
        /// flags are false. Returns the issue keys on the built change set, or null when no
        /// changeset was found or it carries no IssueHits.
        /// </summary>
        public dynamic GetIssuesForChangesets(string jiraUrl, Guid repoGuid, string changeset)
        {
            JiraCheckinsScanConfig config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw ConfigNotFound(jiraUrl);
            }
            var chset = RescanRevision(repoGuid, changeset, false, false);
            List<string> keys = chset?.IssueHits == null ? null : chset.IssueHits.Select(hit => hit.IssueKey).ToList();
            return new { result = true, issueKeys = keys };
        }

        /// <summary>
        /// Encrypted overload that returns every change set in which an issue key was found.
        /// </summary>
        public async Task<dynamic> GetChangesetsForIssues(HttpRequestBase request, ICryptoService cryptoService, CancellationToken cancellationToken)
        {
            return await GetChangesetsForIssues(request, cryptoService, false, cancellationToken);
        }

        /// <summary>
        /// Encrypted overload that returns only the change sets linked through a work item
        /// synchronized with the issue.
        /// </summary>
        public async Task<dynamic> GetChangesetsAssociatedForIssues(HttpRequestBase request, ICryptoService cryptoService, CancellationToken cancellationToken)
        {
            return await GetChangesetsForIssues(request, cryptoService, true, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Connection check from the plugin. Decrypting the posted data shows that both sides share
        /// the key. The decrypted text comes back as success, together with the repository count,
        /// and the whole reply is encrypted again.
        /// </summary>
        public dynamic TestConnectionFromJira(HttpRequestBase request, ICryptoService cryptoService)
        {
            JiraCheckinsScanConfig config = GetCheckinsConfigForJiraUrl(request.Form["jira"]);
            string decoded = DecodeRequestData(request.Form["data"], config.CryptoKey);
            return EncodeResponse(config, new
            {
                success = decoded,
                jiraUrl = config.JiraUrl,
                version = config.RepoConfigs.Count
            }, cryptoService);
        }

        /// <summary>
        /// Forces a rescan of one stored changeset. The decrypted JSON must carry repoGuid and
        /// changeset as strings. The existing rows for that changeset are deleted and the changeset
        /// is saved afresh.
        /// </summary>
        public dynamic RescanRevision(HttpRequestBase request, ICryptoService cryptoService)
        {
            JiraCheckinsScanConfig config = GetCheckinsConfigForJiraUrl(request.Form["jira"]);
            dynamic obj = JsonConvert.DeserializeObject(DecodeRequestData(request.Form["data"], config.CryptoKey));
            string repoGuid = obj["repoGuid"].Value;
            Guid repoGuidd = new Guid(repoGuid);
            RescanRevision(repoGuidd, obj["changeset"].Value, true, true);
            return EncodeResponse(config, new { result = true }, cryptoService);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Shared body of the two encrypted overloads. The jira form field selects the config, and
        /// the data field holds the encrypted comma-separated issue keys. The rendered result is
        /// encrypted with the same config key.
        /// </summary>
        private async Task<dynamic> GetChangesetsForIssues(HttpRequestBase request, ICryptoService cryptoService, bool onlyAssociated, CancellationToken cancellationToken)
        {
            JiraCheckinsScanConfig config = GetCheckinsConfigForJiraUrl(request.Form["jira"]);
            string keys = DecodeRequestData(request.Form["data"], config.CryptoKey);
            var chsets = await LoadChangesetsForIssues(keys, config, onlyAssociated, cancellationToken).ConfigureAwait(false);
            return EncodeResponse(config, new
            {
                result = true,
                changeSets = RenderChangeSets(config.RepoConfigs, chsets)
            }, cryptoService);
        }

        /// <summary>
        /// Serializes RescanRevision calls on this instance, so the delete and insert steps of two
        /// rescans cannot interleave.
        /// </summary>
        readonly object _rescanRevisionLock = new object();


        /// <summary>
        /// Parses the changeset number first, so a non-numeric string throws ArgumentException
        /// before the lock is taken. It then loads the repository by Guid from all configs and
        /// hands off to RunScanForOneTfs, passing purgeAndSave as both the purge flag and the save
        /// flag. The return inside using disposes the context before the lock is released.
        /// </summary>
        private TfsChangeSet RescanRevision(Guid repoGuid, string changeset, bool purgeAndSave, bool gitFetch)
        {
            Log.Info($"Rescanning revision with repoGuid: {repoGuid}, changeset: {changeset}, purgeAndSave: {purgeAndSave}");
            int changesetId;
            if (!int.TryParse(changeset, out changesetId))
            {
                Log.Error($"Failed to parse the changeset to a number, received changeset: {changeset}");
                throw new ArgumentException("Changeset ID should be a number");
            }
            TfsChangeSet cSet = null;
            lock (_rescanRevisionLock)
            {
                DateTime start = DateTime.Now;
                using (SynchronizerDbContext context = SyncProfileService.GetContext())
                {
                    TfsRepository repo = context.Repositories.Where(r => r.Guid.Equals(repoGuid)).FirstOrDefault();
                    if (repo == null)
                    {
                        throw NotFound(repoGuid.ToString());
                    }
                    cSet = RunScanForOneTfs(context, repo, changesetId, purgeAndSave, purgeAndSave);
                    DateTime stop = DateTime.Now;
                    Log.Info($"Rescan revision took {(stop - start).TotalSeconds}s");
                    return cSet;
                }
            }
        }

        /// <summary>
        /// Records that an issue and its project were found in each loaded change set. An IssueHit
        /// or ProjectHit is added only when none yet links that key to that change set id. The
        /// project key is the first run of a letter followed by letters, digits, underscores or
        /// backslashes, so 'ABC-123' gives 'ABC'. A key with no letter yields null, and then only
        /// issue hits are written.
        /// </summary>
        private static void SaveIssueAndProjectHits(string issueKey, SynchronizerDbContext context, Dictionary<string, TfsChangeSet> gitChangeSets, Dictionary<long, TfsChangeSet> tfsChangeSets)
        {
            string projectKey = null;
            Match projectKeyMatch = Regex.Match(issueKey, @"([a-zA-Z][a-zA-Z\\_0-9]+)");
            if (projectKeyMatch.Success)
            {
                projectKey = projectKeyMatch.Groups[1].Value;
            }

            // Both queries are deferred, so each Count below runs a fresh database query. Rows
            // added in this loop are not saved until the SaveChanges at the end.
            IEnumerable<IssueHit> issueHits = context.IssueHits.Where(hit => hit.IssueKey == issueKey);
            IEnumerable<ProjectHit> projectHits = context.ProjectHits.Where(hit => hit.ProjectKey == projectKey);
            foreach (var changeSet in gitChangeSets.Values.Concat(tfsChangeSets.Values))
            {
                if (issueHits.Count(hit => hit.TfsChangeSet.Id == changeSet.Id) == 0)
                {
                    var issueHit = new IssueHit(issueKey, changeSet.TfsRepository.Guid)
                    {
                        TfsChangeSet = changeSet
                    };
                    context.IssueHits.Add(issueHit);
                }

                if (projectKey != null && projectHits.Count(hit => hit.TfsChangeSet.Id == changeSet.Id) == 0)
                {
                    var projectHit = new ProjectHit(projectKey, changeSet.TfsRepository.Guid)
                    {
                        TfsChangeSet = changeSet
                    };
                    context.ProjectHits.Add(projectHit);
                }
            }

            context.SaveChanges();
        }

        /// <summary>
        /// Finds change sets linked to the work item synchronized with the issue. The first
        /// matching sync profile fetches the issue, and then all profiles are tried to find the
        /// work item. Commit links become SHAs, matched against Git change sets in any repository.
        /// Changeset links become numeric ids, matched only in this config's TFVC repositories
        /// whose URL (ignoring a trailing slash and case) and collection match the first profile.
        /// Results go into the caller's dictionaries, keyed by SHA or id, so repeated links
        /// collapse.
        /// </summary>
        private async Task LoadChangesetsAssociatedWithWorkItemSyncedWithIssue(string issueKey, JiraCheckinsScanConfig config, SynchronizerDbContext context,
            Dictionary<string, TfsChangeSet> gitChangeSets, Dictionary<long, TfsChangeSet> tfsChangeSets, CancellationToken cancellationToken)
        {
            var matchingSyncProfiles = AssociatedCheckins.GetMatchingProfilesFor(config, cancellationToken);
            if (matchingSyncProfiles.Count == 0)
            {
                Log.Debug("Could not found matching synchronization profiles for loading changesets for work item associated with issue " + issueKey);
                return;
            }
            SyncProfile profile = matchingSyncProfiles.First();

            JToken issueForFirstProfile = JiraService.GetIssueForProfile(issueKey, profile);
            if (issueForFirstProfile == null)
            {
                Log.Warn("Could not get issue " + issueKey + " from JIRA while searching for associated check-ins by associated work items");
                return;
            }

            Option<Tuple<IItem, SyncProfile>> itemAndProfile = await FindSynchronizedTfsWorkItem(issueForFirstProfile, matchingSyncProfiles, cancellationToken).ConfigureAwait(false);
            if (itemAndProfile.IsNone)
            {
                Log.Debug("Could not find work item for issue " + issueKey);
                return;
            }
            var workItem = itemAndProfile.ValueUnsafe().Item1;
            Log.Debug("found workitem #" + workItem.Id + " associated with issue " + issueForFirstProfile["key"]);

            // load changesets that are associated to work item via commits
            EnumerableExtensions.ForEach(
                from url in workItem.GetExternalLinks("Commit")
                select GetGitShaFromLink(url), delegate (string sha)
                {
                    TfsChangeSet changeSet = context.ChangeSets.FirstOrDefault(cs => cs.TfsRepository.GitRepo && cs.GitSha.Equals(sha));
                    if (changeSet != null)
                    {
                        gitChangeSets[changeSet.GitSha] = changeSet;
                    }
                });

            // load changesets that are associated to work item via TFVC version control links
            SynchronizationProfile synchronizationProfile = new SynchronizationProfile(profile);
            TfsProjectCollectionSourceFactory factory = new TfsProjectCollectionSourceFactory();
            var projectCollectionSource = factory.CreateProjectCollectionSource(synchronizationProfile.TfsCredentials);
            List<TfsRepository> tfsRepositories = config.RepoConfigs.Where(repo => !repo.GitRepo)
                .Where(repo => string.Equals(repo.Url.TrimEndingSlash(), profile.TfsUrl.TrimEndingSlash(), StringComparison.InvariantCultureIgnoreCase))
                .Where(repo =>
                    {
                        // Resolves the profile's project collection once for each candidate
                        // repository. A repository is kept only when a collection is found and its
                        // name equals repo.Collection, ignoring case.
                        var currentProjectCollection = projectCollectionSource.GetProjectCollection(profile);
                        return currentProjectCollection.HasValue && string.Equals(repo.Collection, currentProjectCollection.Value.Value, StringComparison.InvariantCultureIgnoreCase);
                    })
                .ToList();
            // Links whose tail is not a number give null and are dropped. For example, a link
            // ending '/VersionControl/Changeset/42' contributes 42.
            var associatedChangeSetIds = workItem.GetExternalLinks("Changeset")
                .Select(GetTfsIdFromLink)
                .Where(id => id != null)
                .Select(id => id.Value)
                .ToList();
            tfsRepositories.ForEach(tfsRepository => associatedChangeSetIds
                .ForEach(delegate (long changeSetId)
                {
                    // Each id is looked up once per matching TFVC repository. If a later
                    // repository has the same id, it overwrites the earlier entry in
                    // tfsChangeSets.
                    TfsChangeSet changeSet = context.ChangeSets.FirstOrDefault(chSet => chSet.TfsId == changeSetId && chSet.TfsRepository.Guid == tfsRepository.Guid);
                    if (changeSet != null)
                    {
                        tfsChangeSets[changeSetId] = changeSet;
                    }
                }));
        }

        /// <summary>
        /// Tries the profiles in order. The first work item that passes three checks is returned:
        /// its id is read from the issue by the profile's caster, the item can be fetched, and the
        /// item's own issue key points back to this issue. Returns None when no profile passes all
        /// three checks.
        /// </summary>
        public async Task<Option<Tuple<IItem, SyncProfile>>> FindSynchronizedTfsWorkItem(JToken issue, IList<SyncProfile> syncProfiles, CancellationToken cancellationToken)
        {
            string issueKey = issue["key"].Value<string>();
            foreach (SyncProfile profile in syncProfiles)
            {
                var caster = new JiraSynchronizedWorkItemCaster(profile);
                var maybeWorkItemId = caster.GetWorkItemIdFromJiraIssue(issue);
                if (maybeWorkItemId.IsNone)
                {
                    continue;
                }
                var maybeWorkItem = await FindItemWithSyncProfile(profile, maybeWorkItemId.ValueUnsafe(), cancellationToken).ConfigureAwait(false);
                if (maybeWorkItem != null && IsTfsWorkItemSyncedWithIssue(issueKey, maybeWorkItem, profile))
                {
                    Option<Tuple<IItem, SyncProfile>> matchingPair = new Tuple<IItem, SyncProfile>(maybeWorkItem, profile);
                    return matchingPair;
                }
            }
            return Option<Tuple<IItem, SyncProfile>>.None;
        }

        /// <summary>
        /// Builds a fresh TFS connector for the profile and fetches the item by id. The method is
        /// virtual, so a subclass can replace the lookup.
        /// </summary>
        public virtual async Task<IItem> FindItemWithSyncProfile(SyncProfile syncProfile, int workItemIdFromJiraIssue,CancellationToken cancellationToken)
        {
            var tfsConnector = ConnectorFactory.CreateTfsConnector(new SynchronizationProfile(syncProfile));
            IItem workItem = await tfsConnector.GetItemsSource().GetItem(workItemIdFromJiraIssue, cancellationToken).ConfigureAwait(false);
            return workItem;
        }


        /// <summary>
        /// Splits keys on commas without trimming them, loads each issue's change sets separately,
        /// and merges the results. A TFVC change set is skipped when one with the same TfsId is
        /// already in the result, even from another repository; Git change sets are always
        /// appended. For example, 'A-1,A-2', where both issues hit changeset 7, yields 7 once.
        /// </summary>
        private async Task<IEnumerable<TfsChangeSet>> LoadChangesetsForIssues(string keys, JiraCheckinsScanConfig config, bool onlyAssociatedThroughSyncedWorkItem, CancellationToken cancellationToken)
        {
            Log.Debug("Load changesets for issue(s) " + keys + " started");
            var result = new List<TfsChangeSet>();
            string[] issueKeys = keys.Split(',');
            foreach (string key in issueKeys)
            {
                IEnumerable<TfsChangeSet> changeSets =
                    await LoadChangesetsForIssue(key, config.Guid, onlyAssociatedThroughSyncedWorkItem, cancellationToken).ConfigureAwait(false);
                foreach (TfsChangeSet changeSet in changeSets)
                {
                    if (changeSet.IsGitChangeSet || !result.Exists(item => item.TfsId == changeSet.TfsId))
                    {
                        result.Add(changeSet);
                    }
                }
            }
            Log.Debug("Load changesets for issue(s) " + keys + " finished");
            // The merged list is ordered by Date, newest first, like each issue's own list from
            // LoadChangesetsForIssue.
            return result.OrderByDescending(chset => chset.Date);
        }

        /// <summary>
        /// Uses its own context for each issue and reloads the config by Guid in it, so RepoConfigs
        /// and the hits come from this context. With onlyAssociatedThroughSyncedWorkItem, the
        /// synchronized work item's links are followed and hits are written for them; otherwise the
        /// stored IssueHits are read. Dictionaries keyed by TfsId and GitSha drop duplicates, and
        /// the TFVC and Git values are then merged and sorted newest first.
        /// </summary>
        private async Task<IEnumerable<TfsChangeSet>> LoadChangesetsForIssue(string issueKey, Guid configGuid, bool onlyAssociatedThroughSyncedWorkItem, CancellationToken cancellationToken)
        {
            Log.Debug("Loading changesets for issue " + issueKey + " " + (onlyAssociatedThroughSyncedWorkItem ? "associated to work item" : "that contains issue key"));

            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                JiraCheckinsScanConfig config = context.Configs.FirstOrDefault(checkinsConfig => checkinsConfig.Guid.Equals(configGuid));
                if (config == null)
                {
                    throw new ArgumentException($"Missing checkins configuration for guid: {configGuid}");
                }
                Dictionary<long, TfsChangeSet> tfsChangeSets = new Dictionary<long, TfsChangeSet>();
                Dictionary<string, TfsChangeSet> gitChangeSets = new Dictionary<string, TfsChangeSet>();
                if (onlyAssociatedThroughSyncedWorkItem)
                {
                    await LoadChangesetsAssociatedWithWorkItemSyncedWithIssue(issueKey, config, context, gitChangeSets, tfsChangeSets, cancellationToken).ConfigureAwait(false);
                    SaveIssueAndProjectHits(issueKey, context, gitChangeSets, tfsChangeSets);
                }
                else
                {
                    foreach (TfsChangeSet changeSet in LoadChangeSets(config, context, issueKey))
                    {
                        if (changeSet.IsGitChangeSet)
                        {
                            gitChangeSets[changeSet.GitSha] = changeSet;
                        }
                        else
                        {
                            tfsChangeSets[changeSet.TfsId] = changeSet;
                        }
                    }
                }

                return tfsChangeSets.Values.Concat(gitChangeSets.Values).OrderByDescending(set => set.Date);
            }
        }

        /// <summary>
        /// Collects, for every repository of the config, the change sets that an IssueHit links to
        /// this issue key. Changes and CheckinNotes are loaded so they can be rendered. The
        /// SortedSet uses CompareByDate, so it iterates newest first.
        /// </summary>
        private IEnumerable<TfsChangeSet> LoadChangeSets(JiraCheckinsScanConfig config, SynchronizerDbContext context, string issueKey)
        {
            Log.Debug("Load changesets started");
            SortedSet<TfsChangeSet> result = new SortedSet<TfsChangeSet>(comparer);
            foreach (TfsChangeSet cSet in config.RepoConfigs.SelectMany(repo =>
                context.IssueHits
                    .Where(hit => hit.IssueKey.Equals(issueKey) && hit.RepositoryGuid.Equals(repo.Guid))
                    .Select(hit => hit.TfsChangeSet)
                    .Include(changeset => changeset.Changes)
                    .Include(changeset => changeset.CheckinNotes)))
            {
                Log.Debug(cSet.IsGitChangeSet ? $"Added changeset {cSet.GitSha.Substring(0, 7)} with comment: {cSet.Comment}" : $"Added changeset {cSet.TfsId} with comment: {cSet.Comment}");
                result.Add(cSet);
            }
            Log.Debug("Load changesets finished");
            return result;
        }


        private delegate IEnumerable<TfsChangeSet> LoadSets(TfsRepository repo);

        /// <summary>
        /// Asks the TFS-side caster for the issue key stored on the work item and compares it with
        /// the requested key using ordinal, case-sensitive equality. A work item with no key gives
        /// false.
        /// </summary>
        private bool IsTfsWorkItemSyncedWithIssue(string issueKey, IItem tfsWorkItem, SyncProfile profile)
        {
            var caster = new TfsSynchronizedIssueCaster();
            var maybeIssueKey = caster.GetIssueKeyFromWorkItem(tfsWorkItem, new SynchronizationProfile(profile));
            return maybeIssueKey.Match(keyFromWorkItem => issueKey.Equals(keyFromWorkItem), () => false);
        }

        /// <summary>
        /// Renders every change set in the order given and appends the config's repositories in the
        /// same shape that GetRepositories uses. A null repos argument gives an empty repository
        /// list.
        /// </summary>
        private dynamic RenderChangeSets(IEnumerable<TfsRepository> repos, IEnumerable<TfsChangeSet> chsets)
        {
            List<dynamic> result = chsets.Select(RenderChangeSet).ToList();
            List<dynamic> repositories = new List<dynamic>();
            if (repos != null)
            {
                foreach (TfsRepository r in repos)
                {
                    repositories.Add(new
                    {
                        guid = r.Guid,
                        url = r.Url,
                        isGit = r.GitRepo,
                        displayName = r.DisplayName,
                    });
                }
            }
            return new
            {
                count = result.Count,
                changeSets = result,
                repositories = repositories
            };
        }

        /// <summary>
        /// Shapes one change set for JSON. id is the SHA for Git and the invariant-culture number
        /// for TFVC. date is milliseconds since the Unix epoch, computed from Date with no
        /// time-zone conversion. changeText compares stored changes with the total, so 3 of 10
        /// gives 'Showing 3 of 10 changes'. baseUrl and viewUrl both carry the repository URL.
        /// </summary>
        private dynamic RenderChangeSet(TfsChangeSet set)
        {
            return new
            {
                id = set.IsGitChangeSet ? set.GitSha : set.TfsId.ToString(CultureInfo.InvariantCulture),
                date = set.Date.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds,
                author = set.Author,
                comment = set.Comment,
                changeText = "Showing " + set.Changes.Count + " of " + set.TotalChanges + " changes",
                checkinNotes = RenderCheckinNotes(set.CheckinNotes),
                isGitChangeSet = set.IsGitChangeSet,
                changes = RenderChanges(set.Changes),
                baseUrl = set.TfsRepository.Url,
                viewUrl = set.TfsRepository.Url,
                viewerUrl = set.TfsRepository.GetViewerUrl(),
                setViewUrl = set.GetViewUrl()
            };
        }

        /// <summary>
        /// Returns the list wrapped in an object with a changes property rather than the bare list,
        /// so the JSON of each rendered change set nests it as changes.changes.
        /// </summary>
        private static dynamic RenderChanges(IEnumerable<TfsChange> changes)
        {
            List<dynamic> result = new List<dynamic>();
            foreach (TfsChange ch in changes)
            {
                result.Add(new
                {
                    id = ch.Id,
                    path = ch.Path,
                    isFile = ch.IsFile,
                    type = ch.Type,
                    viewUrl = ch.GetViewUrl(),
                    diffUrl = ch.GetDiffUrl(),
                    historyUrl = ch.GetHistoryUrl(),
                });
            }
            return new
            {
                changes = result
            };
        }

        /// <summary>
        /// Null notes render as an empty list.
        /// </summary>
        private dynamic RenderCheckinNotes(IEnumerable<TfsCheckinNote> checkinNotes)
        {
            List<dynamic> result = new List<dynamic>();
            if (checkinNotes != null)
            {
                foreach (TfsCheckinNote note in checkinNotes)
                {
                    result.Add(new { name = note.Name, value = note.Value });
                }
            }
            return result;
        }

        /// <summary>
        /// Same lookup as FindForJiraUrl, but it throws instead of returning null, because the
        /// request handlers need the config and its CryptoKey to continue.
        /// </summary>
        private JiraCheckinsScanConfig GetCheckinsConfigForJiraUrl(string jiraUrl)
        {
            JiraCheckinsScanConfig config = FindForJiraUrl(jiraUrl);
            if (config == null)
            {
                throw new Exception("JIRA with URL " + jiraUrl + " not found in synchronizer configuration");
            }
            return config;
        }

        /// <summary>
        /// Expects the data to be JSON with ciphertext and iv strings, and decrypts them with the
        /// config's key. The order of the catch clauses matters. A CryptographicException from
        /// decoding gets the message about matching passwords. Any other failure, such as malformed
        /// JSON or a missing field, becomes 'Invalid request data', with the original exception
        /// kept as the inner exception.
        /// </summary>
        private string DecodeRequestData(string requestData, string cryptoKey)
        {
            try
            {
                dynamic obj = (JContainer)JsonConvert.DeserializeObject(requestData);
                string ciphertext = obj["ciphertext"].Value;
                string iv = obj["iv"].Value;

                Encoded encoded = new Encoded
                {
                    Ciphertext = ciphertext,
                    Iv = iv
                };

                return CryptoService.Decode(cryptoKey, encoded);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                throw new Exception(
                    "Error while decoding request. Please ensure that the encryption password is the same in TFS4JIRA Synchronizer and JIRA plugin.", e);
            }
            catch (Exception e)
            {
                throw new Exception("Invalid request data", e);
            }
        }

        /// <summary>
        /// Serializes the anonymous response with Newtonsoft and encrypts the JSON text with the
        /// config's key. It uses the cryptoService passed by the caller, not the injected property.
        /// </summary>
        private static dynamic EncodeResponse(JiraCheckinsScanConfig config, dynamic response, ICryptoService cryptoService)
        {
            return cryptoService.Encode(config.CryptoKey, JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Start time of the last full scan. MinValue lets the first MaybeRunAll call pass the
        /// one-minute check.
        /// </summary>
        private DateTime _lastScan = DateTime.MinValue;
        /// <summary>
        /// Keeps full scan runs on this instance from overlapping, and guards _lastScan.
        /// </summary>
        readonly object _runAllScanningLock = new object();



        /// <summary>
        /// Entry point for the periodic TFVC and Git index scan. Inside the lock, a call within 60
        /// seconds of the previous start returns at once: calls at 0 s and 45 s scan once, while a
        /// call at 61 s scans again. _lastScan is stamped before scanning, so after a 90-second run
        /// the next call scans immediately. All configs share one context and are loaded with
        /// ToList before the loop.
        /// </summary>
        public void MaybeRunAll()
        {
            lock (_runAllScanningLock)
            {
                if (DateTime.Now.Subtract(_lastScan).TotalMilliseconds < 60000)
                {
                    return;
                }
                DateTime start = DateTime.Now;
                _lastScan = DateTime.Now;
                using (SynchronizerDbContext context = SyncProfileService.GetContext())
                {
                    foreach (JiraCheckinsScanConfig config in context.Configs.ToList())
                    {
                        RunScanFor(context, config);
                    }
                }
                DateTime stop = DateTime.Now;
                Log.Debug($"Checkins scan took {(stop - start).TotalSeconds}s");
            }
        }

        /// <summary>
        /// Scans only the enabled repositories of one config. An exception from one repository is
        /// logged, and the loop continues with the next.
        /// </summary>
        private void RunScanFor(SynchronizerDbContext context, JiraCheckinsScanConfig config)
        {
            Log.Debug("Checkins scan started.");
            foreach (TfsRepository repo in config.RepoConfigs.FindAll(c => c.Enabled))
            {
                try
                {
                    RunScanFor(context, repo);
                }
                catch (Exception e)
                {
                    Log.Warn($"Error running scan on configuration {config.Guid}, {repo}", e);
                }
            }
            Log.Debug("Checkins scan finished.");
        }

        /// <summary>
        /// Chooses the Git index scan or the TFVC batch scan according to the GitRepo flag.
        /// </summary>
        void RunScanFor(SynchronizerDbContext context, TfsRepository repo)
        {
            Log.Debug("At " + DateTime.Now + " checkins scan started for repository " + repo.Guid + " that has url " + repo.Url + " for collection " + repo.Collection + " and folder " +
                      repo.Folder);
            if (repo.GitRepo)
            {
                RunScanForGit(context, repo);
            }
            else {
                RunScanForTfs(context, repo);
            }
        }

        /// <summary>
        /// Records Git commits as index items without fetching their details. ScanCommitsUpFromDate
        /// starts at LatestScannedItemUtc, and its items are marked UpwardScanning true.
        /// ScanCommitsDownFromDate starts at OldestScannedItemUtc, with GitStartDate as an optional
        /// limit, and its items are marked false. Each bound moves only when its result reports a
        /// push time. SpecifyKind changes only the kind to UTC, not the value. Everything,
        /// including LastScanUtc, is saved in the single SaveChanges at the end.
        /// </summary>
        public void RunScanForGit(IRepositoryScanningContext context, TfsRepository tfsRepository)
        {
            DateTime oldestScannedItemUtc = DateTime.SpecifyKind(tfsRepository.OldestScannedItemUtc, DateTimeKind.Utc);
            DateTime latestScannedItemUtc = DateTime.SpecifyKind(tfsRepository.LatestScannedItemUtc, DateTimeKind.Utc);
            DateTime? startDate = tfsRepository.GitStartDate == null ? (DateTime?)null : DateTime.SpecifyKind(tfsRepository.GitStartDate.Value, DateTimeKind.Utc);
            TfsGitScanningService.TfsGitScanResult result1 = TfsGitScanningService.ScanCommitsUpFromDate(tfsRepository, latestScannedItemUtc);
            // Select is lazy; AddRange enumerates it, so each commit is logged and wrapped as it
            // is added.
            context.GitCommitIndexItems.AddRange(result1.Commits.Select(delegate (Commit commit)
                {
                    Log.Debug("adding commit into indexItems: " + commit.CommitId);
                    return new GitCommitIndexItem(tfsRepository, commit.CommitId, true);
                }));
            if (result1.LatestRetrievedPushDateTime != null)
            {
                tfsRepository.LatestScannedItemUtc = (DateTime)result1.LatestRetrievedPushDateTime;
                Log.Debug("Saving LatestScannedItemUtc date: " + tfsRepository.LatestScannedItemUtc.ToString("O"));
            }
            TfsGitScanningService.TfsGitScanResult result2 = TfsGitScanningService.ScanCommitsDownFromDate(tfsRepository, oldestScannedItemUtc, startDate);
            context.GitCommitIndexItems.AddRange(result2.Commits.Select(delegate (Commit commit)
                {
                    Log.Debug("adding commit into indexItems: " + commit.CommitId);
                    return new GitCommitIndexItem(tfsRepository, commit.CommitId, false);
                }));
            if (result2.OldestRetrievedPushDateTime != null)
            {
                tfsRepository.OldestScannedItemUtc = (DateTime)result2.OldestRetrievedPushDateTime;
                Log.Debug("Saving OldestScannedItemUtc date: " + tfsRepository.OldestScannedItemUtc.ToString("O"));
            }
            tfsRepository.LastScanUtc = DateTime.UtcNow;
            Log.Debug("Saving last scan UTC date: " + tfsRepository.LastScanUtc.ToString("O"));
            context.SaveChanges();
        }

        /// <summary>
        /// Scans the next batch of TFVC changesets. For example, with LastScannedRevision 100,
        /// ScanSize 50 and latest 300, min is 100 and max is 150; with latest 120, max is 120. min
        /// is at least 1, and revision min is fetched again, which MaybeSaveChangeset skips because
        /// it is already stored. Any exception is logged, and the cursor then stays where it was.
        /// </summary>
        private void RunScanForTfs(SynchronizerDbContext context, TfsRepository repo) {
            try
            {
                string key = GetTfsCollectionKey(repo);
                repo.Version = TfsService.GetTfsBuildServerVersion(repo, key);
                // Version is saved on its own, so it persists even when the changeset query below
                // fails.
                context.SaveChanges();

                int latestChangeset = TfsService.GetLatestChangesetId(repo, key);
                // When nothing is newer than the cursor, no query runs and LastScanUtc is left
                // unchanged.
                if (repo.LastScannedRevision >= latestChangeset)
                {
                    // nothing to do
                    return;
                }
                long max = latestChangeset > repo.LastScannedRevision + repo.ScanSize ? repo.LastScannedRevision + repo.ScanSize : latestChangeset;
                int min = Math.Max((int)repo.LastScannedRevision, 1);
                IEnumerable<ChangesetWrapper> changesets = TfsService.GetChangesetsWithinVersionsRange(repo, key, min, (int)max);
                repo.LastScanUtc = DateTime.Now;
                Log.Debug($"Checkins scanner found {changesets.Count()} changesets.");
                Log.Debug($"Parameters used in checkins query: max - {max}, latestInRepo - {latestChangeset}, LastScannedRevision - {repo.LastScannedRevision}, ScanSize - {repo.ScanSize}, ");
                if (changesets != null)
                {
                    foreach (ChangesetWrapper changeset in changesets)
                    {
                        HandleChangeset(context, repo, changeset, true);
                    }
                }
                // Set to max even when the batch was empty, so an empty revision range is not
                // fetched again.
                repo.LastScannedRevision = max;
                Log.Debug($"Saving LastScannedRevision - {repo.LastScannedRevision}.");
                context.SaveChanges();
            }
            catch (Exception e)
            {
                Log.Warn("At " + DateTime.Now + " checkins scan failed for repository " + repo.Guid + " that has url " + repo.Url + " for collection " + repo.Collection + " and folder " + repo.Folder, e);
            }
            Log.Debug("At " + DateTime.Now + " checkins scan finished for repository " + repo.Guid + " that has url " + repo.Url + " for collection " + repo.Collection + " and folder " +
                      repo.Folder);
        }

        /// <summary>
        /// Fetches one already-scanned changeset by id and turns it into a TfsChangeSet; ids above
        /// LastScannedRevision are refused. With purgeExisting, the stored rows for this id are
        /// deleted first, so MaybeSaveChangeset does not find the old row and skip the save.
        /// Returns the first changeset that the range query yields, or null when it yields none.
        /// Errors are logged and rethrown.
        /// </summary>
        private TfsChangeSet RunScanForOneTfs(SynchronizerDbContext context, TfsRepository repo, int changesetId, bool purgeExisting, bool save)
        {
            Log.Debug($"Running scan for one changeset, changeset id: {changesetId}, last scanned revision: {repo.LastScannedRevision}, collection: {repo.Collection}, folder: {repo.Folder}, url: {repo.Url}");
            if (changesetId > repo.LastScannedRevision)
            {
                Log.Warn($"Running scan for one changeset cannot be performed, changesetId is bigger than lastScannedRevision; changesetId: {changesetId}, lastScannedRevision: {repo.LastScannedRevision}");
                throw new Exception("Only already scanned changesets can be rescanned");
            }
            try
            {
                string key = GetTfsCollectionKey(repo);
                IEnumerable<ChangesetWrapper> changesets = TfsService.GetChangesetsWithinVersionsRange(repo, key, changesetId, changesetId);
                if (changesets != null)
                {
                    foreach (ChangesetWrapper changeset in changesets)
                    {
                        if (purgeExisting)
                        {
                            nukeExistingChangesets(context, repo.Guid, changesetId);
                        }
                        Log.Debug($"Changeset {changeset.ChangesetId} scan started.");
                        var result = HandleChangeset(context, repo, changeset, save);
                        Log.Debug($"Changeset {changeset.ChangesetId} scan finished.");
                        return result;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                Log.Warn($"Error running scan for changeset #{changesetId} on repository {repo.Guid}", e);
                throw;
            }
        }

        /// <summary>
        /// Runs on a worker thread with its own context. The detached index item is attached to
        /// this context and the repository is loaded. Unless the details were already fetched, the
        /// commit is fetched, added as a change set without an intermediate save, and marked
        /// fetched. One SaveChanges then commits the change set and the flag together.
        /// </summary>
        private void ScanOneGitCommit(Guid tfsRepositoryGuid, GitCommitIndexItem commitIndexItem)
        {
            using (var context = SyncProfileService.GetContext())
            {
                Log.Debug($"Fetching commit {commitIndexItem.CommitId} for repository {tfsRepositoryGuid}");
                context.GitCommitIndexItems.Attach(commitIndexItem);
                TfsRepository repo = context.Repositories.Find(tfsRepositoryGuid);
                if (repo == null)
                {
                    throw new Exception("Repository not found");
                }
                if (commitIndexItem.CommitDetailsFetched)
                {
                    Log.Debug("Commit already fetched - skipping");
                    return;
                }
                var commit = TfsGitClient.FetchCommitDetails(repo, commitIndexItem.CommitId);
                HandleChangeset(context, repo, commit);
                commitIndexItem.CommitDetailsFetched = true;
                context.SaveChanges();
                Log.Debug($"Fetching commit {commitIndexItem.CommitId} finished");
            }
        }

        /// <summary>
        /// Picks up to 200 index items without details for one enabled Git repository. Upward-scan
        /// items come first, because true sorts before false in descending order, and then items
        /// are ordered by Id. Items are detached from the shared context because each worker
        /// attaches them to its own context, and an EF context is not thread-safe. The number of
        /// workers is the smaller of the processor count and 4, so a 2-core host runs two at a
        /// time.
        /// </summary>
        private void ScanGitCommitsForRepository(SynchronizerDbContext context, TfsRepository tfsRepository)
        {
            if (!tfsRepository.GitRepo)
            {
                throw new Exception($"Repository {tfsRepository.Guid} is not a Git repo");
            }
            if (!tfsRepository.Enabled)
            {
                Log.Debug($"Repository {tfsRepository.Guid} is disabled - skipping");
                return;
            }

            Log.Debug($"Fetching commits details for repository {tfsRepository.Guid}");
            context.GitCommitIndexItems
                .Where(gitCommitIndexItem => gitCommitIndexItem.TfsRepository.Guid == tfsRepository.Guid)
                .Where(gitCommitIndexItem => !gitCommitIndexItem.CommitDetailsFetched)
                .OrderByDescending(gitCommitIndexItem => gitCommitIndexItem.UpwardScanning)
                .ThenBy(gitCommitIndexItem => gitCommitIndexItem.Id)
                .Take(200)
                .ToList()
                .Select(gitCommitIndexItem =>
                {
                    context.Entry(gitCommitIndexItem).State = System.Data.Entity.EntityState.Detached;
                    return gitCommitIndexItem;
                })
                .AsParallel()
                .WithDegreeOfParallelism(Math.Min(Environment.ProcessorCount, 4))
                .ForAll(gitCommitIndexItem =>
                {
                    try
                    {
                        // A commit that fails here keeps CommitDetailsFetched false, so the next
                        // run picks it up again.
                        ScanOneGitCommit(tfsRepository.Guid, gitCommitIndexItem);
                    }
                    //We mustn't block the approach to the commits that were falsly stated as CommitDetailsFetched yes
                    //That's why we won't mark them as CommitDetailsFetched = true in the catch
                    catch (Exception e)
                    {
                        Log.Warn($"Something went wrong while scanning git commit {gitCommitIndexItem.CommitId} from {tfsRepository.Guid}", e);
                    }
                });
        }

        /// <summary>
        /// Background pass over every config's repositories, skipping TFVC and disabled ones. A
        /// failure in one repository is logged, and the rest continue.
        /// </summary>
        public void FetchCommitDetailsForAllRepositories()
        {
            using (SynchronizerDbContext context = SyncProfileService.GetContext())
            {
                foreach (var gitRepository in context.Configs
                    .SelectMany(jiraConfig => jiraConfig.RepoConfigs).ToList())
                    {
                        if (!gitRepository.GitRepo || !gitRepository.Enabled)
                        {
                            continue;
                        }
                        try
                        {
                            ScanGitCommitsForRepository(context, gitRepository);
                        }
                        catch (Exception e)
                        {
                            Log.Warn($"Error when scanning repository {gitRepository.Guid} (isGit:{gitRepository.GitRepo};isEnabled:{gitRepository.Enabled};)", e);
                        }
                    }
            }
        }

        /// <summary>
        /// Deletes the stored TFVC change sets with this id in this repository, and saves at once,
        /// before the fresh copy is built.
        /// </summary>
        private static void nukeExistingChangesets(SynchronizerDbContext context, Guid repoGuid, int chsetId)
        {
            Log.Info($"Nuking existing changesets, repo: {repoGuid}, chsetId: {chsetId}");
            foreach (TfsChangeSet set in context.ChangeSets.Where(set => set.TfsId == chsetId).Where(set => set.TfsRepository != null).Where(set => set.TfsRepository.Guid == repoGuid))
            {
                Log.Debug($"Removing set from context and repo {set}");
                context.ChangeSets.Remove(set);
            }
            context.SaveChanges();
        }

        /// <summary>
        /// Maps the repository's collection name to the key that the TFS service calls need. The
        /// factory lists collections as key-name pairs, and the first pair whose name equals
        /// repo.Collection exactly, case-sensitive, is used. When none matches, FirstOrDefault
        /// returns the default pair with a null Key, which is turned into an exception naming the
        /// collection.
        /// </summary>
        private string GetTfsCollectionKey(TfsRepository repo)
        {
            TfsCredentials credentials =
                new TfsCredentials(repo.HostedTfs, repo.Url, repo.UserName, repo.Domain, repo.Password, string.Empty);
            KeyValuePair<string, string> pair =
                TfsProjectCollectionSourceFactory.CreateProjectCollectionSource(credentials).GetTfsCollections()
                    .Where(c => c.Value.Equals(repo.Collection))
                    .FirstOrDefault();
            if (pair.Key.IsNull())
            {
                throw new Exception($"Project collection {repo.Collection} not found");
            }
            return pair.Key;
        }

        /// <summary>
        /// Git commits are always stored, but without SaveChanges here: ScanOneGitCommit saves
        /// once, after it also marks the index item fetched.
        /// </summary>
        private TfsChangeSet HandleChangeset(IRepositoryScanningContext context, TfsRepository repo, Commit commit)
        {
            return HandleChangeset(context, repo, new ChangesetWrapper(commit), true, false);
        }

        /// <summary>
        /// Builds a change set from the wrapper; with save, it is stored unless an equal one
        /// already exists. The fresh object is returned even when a stored one was found.
        /// </summary>
        private TfsChangeSet HandleChangeset(IRepositoryScanningContext context, TfsRepository repo, ChangesetWrapper changeset, bool save, bool saveContext = true)
        {
            TfsChangeSet cset = new TfsChangeSet(repo, changeset);
            if (save)
            {
                MaybeSaveChangeset(context, repo, cset, saveContext);
            }
            return cset;
        }

        /// <summary>
        /// Looks for an existing row in the same repository, by GitSha for Git and by TfsId for
        /// TFVC, and returns it without saving anything. Otherwise it adds the new change set
        /// through SaveToContext and, when saveContext is true, saves at once. This guard skips the
        /// overlapping revision that every TFVC batch fetches again.
        /// </summary>
        private static TfsChangeSet MaybeSaveChangeset(IRepositoryScanningContext context, TfsRepository repo, TfsChangeSet cset, bool saveContext = true)
        {
            Log.Debug($"Saving changeset, context: {context}, repo: {repo}, cset: {cset}");
            TfsChangeSet existing = cset.IsGitChangeSet ?
                context.ChangeSets.FirstOrDefault(
                    changeSet => changeSet.GitSha == cset.GitSha && changeSet.TfsRepository.Guid == repo.Guid)
                : context.ChangeSets.FirstOrDefault(
                    changeSet => changeSet.TfsId == cset.TfsId && changeSet.TfsRepository.Guid == repo.Guid);
            if (existing != null)
            {
                return existing;
            }
            cset.SaveToContext(context);
            if (saveContext)
            {
                context.SaveChanges();
            }
            return cset;
        }

        /// <summary>
        /// Extracts the SHA from a Git commit link. The text after the last '/Git/Commit/' is
        /// URL-decoded, and the part after its last '/' is returned; for example, a tail of
        /// 'p%2Fr%2Fabc' decodes to 'p/r/abc' and yields 'abc'. Returns null when the marker is
        /// missing, when the decoded tail has no '/', or when '/' is its last character.
        /// </summary>
        private string GetGitShaFromLink(string url)
        {
            int idx = url.LastIndexOf("/Git/Commit/", StringComparison.Ordinal);
            if (idx < 0)
            {
                return null;
            }
            string ending = HttpUtility.UrlDecode(url.Substring(idx + "/Git/Commit/".Length));
            int idx2 = ending.LastIndexOf("/", StringComparison.Ordinal);
            if (idx2 < 0 || idx2 > ending.Length - 2)
            {
                return null;
            }
            return ending.Substring(idx2 + 1);
        }

        /// <summary>
        /// Extracts the number after the last '/VersionControl/Changeset/'. Returns null when the
        /// marker is missing or the tail is not a whole long: '42' gives 42, but '42/x' gives null.
        /// </summary>
        private long? GetTfsIdFromLink(string url)
        {
            int idx = url.LastIndexOf("/VersionControl/Changeset/", StringComparison.Ordinal);
            if (idx < 0)
            {
                return null;
            }
            string ending = url.Substring(idx + "/VersionControl/Changeset/".Length);
            long ret;
            if (!long.TryParse(ending, out ret))
            {
                return null;
            }
            return ret;
        }

        #endregion

        #region Misc

        private static readonly log4net.ILog Log = LogManager.GetLogger(typeof(CheckinsScanningService));

        /// <summary>
        /// IConfigured callback; no setup runs here.
        /// </summary>
        public void configured()
        {
        }

        /// <summary>
        /// Orders change sets by Date, newest first, by comparing y with x; equal dates compare as
        /// 0.
        /// </summary>
        private class CompareByDate : IComparer<TfsChangeSet>
        {
            public int Compare(TfsChangeSet x, TfsChangeSet y)
            {
                return y.Date.CompareTo(x.Date);
            }
        }

        private static readonly IComparer<TfsChangeSet> comparer = new CompareByDate();

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write throw
        /// ConfigNotFound(url).
        /// </summary>
        private Exception ConfigNotFound(string jiraUrl)
        {
            return new Exception("Checkins scanning configuration not found for JIRA URL " + jiraUrl);
        }

        /// <summary>
        /// Logs the missing GUID as a warning and returns the exception for the caller to throw.
        /// </summary>
        private static TfsRepositoryNotFoundException NotFound(string repoGuid)
        {
            Log.Warn($"Not found repository with GUID {repoGuid}");
            return new TfsRepositoryNotFoundException("Repository with GUID " + repoGuid + " not found");
        }

        /// <summary>
        /// Removes every trailing slash, so 'base//' becomes 'base'. A null argument throws
        /// NullReferenceException at EndsWith.
        /// </summary>
        private static string Normalized(string jiraUrl)
        {
            while (jiraUrl.EndsWith("/"))
            {
                jiraUrl = jiraUrl.Substring(0, jiraUrl.Length - 1);
            }
            return jiraUrl;
        }
        #endregion
    }
}
