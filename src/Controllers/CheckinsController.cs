/*
 * Lets administrators manage JIRA checkin-scan configurations, and serves JSON endpoints that
 * query scanned changesets and issues or browse TFS collections, projects and Git repositories. A
 * configuration is keyed by a normalised JIRA URL and holds a crypto key derived from a password.
 * It also holds a list of TFS or Git repository entries, each later addressed by the config GUID
 * and its own repo GUID. Form values are parsed and checked here, and all persistence and scanning
 * is done by ICheckinsScanningService. Configuration actions turn exceptions into a 200 JSON reply
 * with success=false. The data endpoints go through WithError, which sends the same shape with
 * status 400. A config must exist, created through AddNewConfig, which returns its GUID, before
 * any repository action can find it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Mvc;
using LanguageExt.UnsafeValueAccess;
using log4net;
using synchronizer.Client;
using synchronizer.Db;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Exceptions;
using synchronizer.Helpers;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Models.Git;
using synchronizer.Security;
using synchronizer.Services;

namespace synchronizer.Controllers
{
    public class CheckinsController : BaseController
    {
        /// <summary>
        /// Handles every lookup, save, test and scan of configurations and their repositories; the
        /// actions here only translate requests into its calls.
        /// </summary>
        private readonly ICheckinsScanningService _checkinsScanningService;
        /// <summary>
        /// Derives the key stored on a configuration from the posted password, and is passed into
        /// the JIRA-facing scan calls.
        /// </summary>
        private readonly ICryptoService _cryptoService;
        /// <summary>
        /// Reads sync profiles, which can prefill the Config view or be copied into a new
        /// configuration as a repository entry.
        /// </summary>
        private readonly ISyncProfileService _syncProfileService;

        private static readonly ILog Log = LogManager.GetLogger(typeof(CheckinsController));

        /// <summary>
        /// Set by Unity through property injection rather than the constructor;
        /// FetchGitRepositories is the only action that uses it.
        /// </summary>
        [global::Unity.Dependency]
        public TfsGitClient TfsGitClient { get; set; }

        public CheckinsController(ICheckinsScanningService checkinsScanningService, ICryptoService cryptoService, ISyncProfileService syncProfileService, IApplicationSettingsService applicationSettingsService, ITfsService tfsService)
            : base(applicationSettingsService)
        {
            _checkinsScanningService = checkinsScanningService;
            _cryptoService = cryptoService;
            _syncProfileService = syncProfileService;
        }

        /// <summary>
        /// Dispatches on id: null shows the list of all configurations, "new" shows an empty Config
        /// form, and any other value is treated as a configuration GUID to edit.
        /// </summary>
        [CustomAuthorize]
        public ActionResult Index(string id)
        {
            // The manual connection stays open for the service calls inside this block and is
            // disposed when the action returns.
            using (DbConnectionPool.CreateManualConnection())
            {
                CustomAuthorize.SetViewBag(ViewBag, HttpContext);

                if (id == null)
                {
                    return View("Index", new CheckinsScanningProfileListViewModel { ScanningProfiles = _checkinsScanningService.GetAll() });
                }

                var syncProfileGuid = Request.Params["syncProfileGuid"];
                // The optional syncProfileGuid is carried into both the new and edit forms; a
                // value that is not a GUID makes new Guid throw FormatException, which this action
                // does not catch.
                var syncProfile = syncProfileGuid != null ? _syncProfileService.Get(new Guid(syncProfileGuid)) : null;

                var collection = new CheckinsScanningProfileViewModel { SyncProfile = syncProfile };
                // For "new", ScanningProfile and both repository lists stay null, and they also
                // stay null when FindFor finds nothing for the id.
                if (!id.Equals("new"))
                {
                    collection.ScanningProfile = _checkinsScanningService.FindFor(id);

                    if (collection.ScanningProfile != null)
                    {
                        // One RepoConfigs list holds both kinds of entry, and the GitRepo flag
                        // splits it into the Git and the classic TFS groups shown by the view.
                        collection.GitRepositories = collection.ScanningProfile.RepoConfigs.Where(repository => repository.GitRepo);
                        collection.TfsRepositories = collection.ScanningProfile.RepoConfigs.Where(repository => !repository.GitRepo);
                    }
                }

                return View("Config", collection);
            }
        }

        /// <summary>
        /// Turns a JIRA URL into the right Index page: an existing configuration opens by its GUID,
        /// and otherwise the "new" form opens with jiraUrl passed along. syncProfileGuid is
        /// forwarded in both cases.
        /// </summary>
        [CustomAuthorize]
        public ActionResult Config()
        {
            var jiraUrl = Request.Params["jiraUrl"];
            var syncProfileGuid = Request.Params["syncProfileGuid"];
            var profile = jiraUrl != null ? _checkinsScanningService.FindForJiraUrl(jiraUrl) : null;

            return profile == null ? RedirectToAction("Index", new { id = "new", jiraUrl, syncProfileGuid }) : RedirectToAction("Index", new { id = profile.Guid, syncProfileGuid });
        }

        /// <summary>
        /// Creates a configuration and returns its GUID as JSON. Any exception, including the
        /// validation ones thrown below, becomes success=false with the exception message.
        /// </summary>
        [CustomAuthorize]
        public JsonResult AddNewConfig()
        {
            try
            {
                // Stripping a trailing slash lets a URL posted with and without one match the same
                // stored configuration in the duplicate check.
                var jiraUrl = Request.Form["jiraurl"].TrimEndingSlash();


                // The duplicate check runs before the empty checks, so a blank URL is first looked
                // up and only then rejected.
                if (_checkinsScanningService.FindForJiraUrl(jiraUrl) != null) return Json(new { success = false, error = string.Format("Configuration with this JIRA URL already exists") });

                // Read unvalidated so that ASP.NET request validation does not reject passwords
                // containing markup-like characters such as '<'.
                var password = Request.Unvalidated.Form["password"];

                if (string.IsNullOrEmpty(jiraUrl))
                {
                    throw new Exception("JIRA URL must not be empty");
                }
                if (string.IsNullOrEmpty(password))
                {
                    throw new Exception("password must not be empty");
                }

                // Only the key from GenerateKey is kept on the configuration; the password itself
                // is not assigned to it.
                var profile = new JiraCheckinsScanConfig
                {
                    JiraUrl = jiraUrl,
                    CryptoKey = _cryptoService.GenerateKey(password)
                };

                // The configuration is saved at this point, so a later exception in the copy step
                // returns success=false while the new configuration stays stored.
                var guid = _checkinsScanningService.Add(profile);

                var copyMode = Request.Form["copySyncProfileMode"];
                var syncProfileGuid = Request.Form["syncProfileGuid"];

                // Nothing is copied when the mode is "None" or no sync profile GUID was posted.
                if (copyMode == CopySyncProfileMode.None.ToString() || string.IsNullOrEmpty(syncProfileGuid)) return Json(new { success = true, guid }, JsonRequestBehavior.AllowGet);

                // Reloads the configuration just saved by its new GUID, so the copy is attached to
                // the stored instance. The sync profile's repository is added as a Git entry only
                // for CopyAsGitRepository.
                var newProfile = _checkinsScanningService.FindFor(guid.ToString());
                var copyAsGitRepository = copyMode.Equals(CopySyncProfileMode.CopyAsGitRepository.ToString());

                _checkinsScanningService.AddTfsRepoCopiedFrom(newProfile, _syncProfileService.Get(new Guid(syncProfileGuid)), copyAsGitRepository);
                return Json(new { success = true, guid }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Replaces the JIRA URL and possibly the key of the configuration named by the posted
        /// "guid".
        /// </summary>
        [CustomAuthorize]
        public JsonResult UpdateConfig()
        {
            try
            {
                var password = Request.Unvalidated.Form["password"];

                // GenerateKey is called even when the password is empty or missing, so its result
                // exists in every case.
                var profile = new JiraCheckinsScanConfig
                {
                    JiraUrl = Request.Form["jiraurl"].TrimEndingSlash(),
                    CryptoKey = _cryptoService.GenerateKey(password)
                };

                if (string.IsNullOrEmpty(profile.JiraUrl))
                {
                    throw new Exception("JIRA URL must not be empty");
                }

                // The last argument is true only when a non-empty password was posted, so the
                // service can tell a real new key from a blank password field.
                _checkinsScanningService.Update(Request.Form["guid"], profile, !string.IsNullOrEmpty(password));

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Looks the configuration up first so an unknown GUID gets the NotFound reply, then
        /// removes it by the Guid stored on the found profile.
        /// </summary>
        [CustomAuthorize]
        public JsonResult DeleteConfig()
        {
            try
            {
                var guid = Request.Form["guid"];

                var profile = _checkinsScanningService.FindFor(guid);
                if (profile == null)
                {
                    return NotFound(guid);
                }

                _checkinsScanningService.Remove(profile.Guid);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Adds one repository entry, built from the form, to the configuration named by "guid".
        /// </summary>
        [CustomAuthorize]
        public JsonResult AddNewTfsProfile()
        {
            try
            {
                var guid = Request.Form["guid"];
                var tfsRepo = ParseRepositoryFromRequest();

                _checkinsScanningService.AddTfsRepo(guid, tfsRepo);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// ParseRepositoryFromRequest always gives the entry a fresh Guid, so the entry to replace
        /// is named separately by the posted "repoGuid".
        /// </summary>
        [CustomAuthorize]
        public JsonResult UpdateTfsProfile()
        {
            try
            {
                var guid = Request.Form["guid"];
                var repoGuid = Request.Form["repoGuid"];
                var tfsRepo = ParseRepositoryFromRequest();

                _checkinsScanningService.UpdateTfsRepo(guid, repoGuid, tfsRepo);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Checks a repository that has not been saved: Validate runs first, so invalid settings
        /// fail before TestTfsRepo contacts the server.
        /// </summary>
        [CustomAuthorize]
        public JsonResult TestNewTfsProfile()
        {
            try
            {
                var repository = ParseRepositoryFromRequest();
                repository.Validate();

                var result = _checkinsScanningService.TestTfsRepo(repository);

                return Json(new { success = true, result }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Builds a TfsRepository from the repository form and a new Guid. Bad numbers throw
        /// exceptions whose messages become the callers' JSON error. A missing text field makes
        /// Trim throw NullReferenceException on null, which the callers' catch blocks also report.
        /// </summary>
        private TfsRepository ParseRepositoryFromRequest()
        {
            // Start revision, scan size and max files must all parse as Int32; text like "12a" or
            // a value above Int32.MaxValue fails TryParse and throws.
            if (!Int32.TryParse(Request.Form["tfsstartrev"], out var tfsrev))
            {
                throw new Exception("Start revision should be a number.");
            }

            if (!Int32.TryParse(Request.Form["tfsscansize"], out var tfsscansize))
            {
                throw new Exception("Scan size should be a number.");
            }

            if (!Int32.TryParse(Request.Form["tfsmaxfiles"], out var tfsmaxfiles))
            {
                throw new Exception("Max files in changeset should be a number.");
            }

            // The static object.Equals compares the strings exactly, so only "true" turns on Git
            // mode; "True" or "on" leave it false.
            var gitRepo = Equals("true", Request.Form["git"]);
            var gitStartDate = Request.Form["gitstartdate"];

            // A blank folder becomes "$/" and a blank collection becomes "DefaultCollection". Git
            // repo name and Git project are read only in Git mode and are null otherwise.
            var repository = new TfsRepository
            {
                Guid = Guid.NewGuid(),
                Url = Request.Form["tfsurl"].Trim(),
                UserName = Request.Form["tfsuser"].Trim(),
                Password = Request.Unvalidated.Form["tfspassword"].Trim(),
                Domain = Request.Form["tfsdomain"].Trim(),
                Folder = string.IsNullOrWhiteSpace(Request.Form["tfsfolder"]) ? "$/" : Request.Form["tfsfolder"].Trim(),
                Collection = string.IsNullOrWhiteSpace(Request.Form["tfscoll"]) ? "DefaultCollection" : Request.Form["tfscoll"].Trim(),
                TfsProject = Request.Form["tfsproject"].Trim(),
                GitRepo = gitRepo,
                GitRepoName = gitRepo ? Request.Form["gitreponame"].Trim() : null,
                GitProject = gitRepo ? Request.Form["gitproject"].Trim() : null,
                StartRevision = tfsrev,
                ScanSize = tfsscansize,
                MaxScannedFiles = tfsmaxfiles,
                GitStartDate = !string.IsNullOrEmpty(gitStartDate) ? DateTime.ParseExact(Request.Form["gitstartdate"], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture).ToUniversalTime() : (DateTime?)null,
                HostedTfs = Equals(Request.Form["tfshosted"], "true")
            };

            return repository;
        }

        /// <summary>
        /// Tests a repository already stored in a configuration. The whole Request is passed
        /// because the service reads from it which entry to test.
        /// </summary>
        [CustomAuthorize]
        public JsonResult TestExistingTfsProfile()
        {
            var guid = Request.Form["guid"];

            var profile = _checkinsScanningService.FindFor(guid);
            if (profile == null)
            {
                return NotFound(guid);
            }

            try
            {
                var result = _checkinsScanningService.TestTfsRepo(profile, Request);

                return Json(new { success = true, result }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Removes a repository entry; the service reads from the Request which entry of the
        /// configuration to delete.
        /// </summary>
        [CustomAuthorize]
        public JsonResult DeleteTfsProfile()
        {
            var guid = Request.Form["guid"];

            var profile = _checkinsScanningService.FindFor(guid);
            if (profile == null)
            {
                return NotFound(guid);
            }

            try
            {
                _checkinsScanningService.DeleteTfsRepo(profile, Request);

                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Turns one repository entry of a configuration on or off.
        /// </summary>
        [CustomAuthorize]
        public JsonResult EnableDisableTfsProfile()
        {
            var guid = Request.Form["guid"];
            var repoGuid = Request.Form["repoGuid"];
            // bool.Parse accepts "true" or "false" in any letter case; any other value, or a
            // missing field, throws before the try block and is not turned into JSON.
            var enabled = bool.Parse(Request.Form["enabled"]);

            var profile = _checkinsScanningService.FindFor(guid);
            if (profile == null)
            {
                return NotFound(guid);
            }

            try
            {
                _checkinsScanningService.SetTfsRepoEnabled(profile, repoGuid, enabled);
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Asks the service to clear the repository entry named by repoGuid within the
        /// configuration named by guid.
        /// </summary>
        [CustomAuthorize]
        public JsonResult ClearTfsProfile()
        {
            var guid = Request.Form["guid"];
            var repoGuid = Request.Form["repoGuid"];

            var profile = _checkinsScanningService.FindFor(guid);
            if (profile == null)
            {
                return NotFound(guid);
            }

            try
            {
                _checkinsScanningService.ClearTfsRepo(profile, repoGuid);
                return Json(new { success = true }, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Returned with the default 200 status, unlike WithError replies, so callers must check
        /// the success flag.
        /// </summary>
        private JsonResult NotFound(string guid) => Json(new { success = false, error = "Scan config for GUID=" + guid + " not found" }, JsonRequestBehavior.AllowGet);

        /// <summary>
        /// JIRA-facing lookup of changesets for issues; the service reads all parameters straight
        /// from the Request.
        /// </summary>
        [LetMeIn]
        public JsonResult GetIssueChangesets(CancellationToken cancellationToken)
        {
            // The connection is disposed only after the synchronous wait below has finished, so it
            // spans the whole async service call.
            using (DbConnectionPool.CreateManualConnection())
            {
                // GetAwaiter().GetResult() blocks until the task finishes and rethrows its
                // original exception rather than an AggregateException, so WithError reports the
                // real message.
                return WithError(() => Json(_checkinsScanningService.GetChangesetsForIssues(Request, _cryptoService, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult(), JsonRequestBehavior.AllowGet));
            }
        }

        /// <summary>
        /// Same flow as GetIssueChangesets, but asks the service for changesets associated with the
        /// issues.
        /// </summary>
        [LetMeIn]
        public JsonResult GetIssueAssociatedChangesets(CancellationToken cancellationToken)
        {
            using (DbConnectionPool.CreateManualConnection())
            {
                return WithError(() => Json(_checkinsScanningService.GetChangesetsAssociatedForIssues(Request, _cryptoService, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult(), JsonRequestBehavior.AllowGet));
            }
        }

        /// <summary>
        /// Explicit-parameter form of the issue lookup. jiraurl and issues are required, and
        /// "associated" switches to associated changesets only when it is exactly "true".
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetIssueChangesetsAuthorized(CancellationToken cancellationToken)
        {
            // The Request indexer looks through query string, form, cookies and server variables,
            // so these parameters may come in any of them.
            var jiraUrl = Request["jiraurl"];
            if (jiraUrl == null)
            {
                return Json(new { success = false, error = "\"jiraurl\" parameter is required" }, JsonRequestBehavior.AllowGet);
            }

            var issues = Request["issues"];
            if (issues == null)
            {
                return Json(new { success = false, error = "\"issues\" parameter is required" }, JsonRequestBehavior.AllowGet);
            }

            var associated = Equals("true", Request["associated"]);

            using (DbConnectionPool.CreateManualConnection())
            {
                return WithError(() => Json(_checkinsScanningService.GetChangesetsForIssues(jiraUrl, issues, associated, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult(), JsonRequestBehavior.AllowGet));
            }
        }

        /// <summary>
        /// Returns the issues linked to one changeset of one repository. The repository is named by
        /// a GUID obtained from GetRepositoriesAuthorized.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetChangesetIssuesAuthorized()
        {
            var jiraUrl = Request["jiraurl"];
            if (jiraUrl == null)
            {
                return Json(new { success = false, error = "\"jiraurl\" parameter is required" }, JsonRequestBehavior.AllowGet);
            }

            var guid = Request["repoguid"];
            if (guid == null)
            {
                return Json(new { success = false, error = "\"repoguid\" parameter is required. Retrieve it using \"GetRepositoriesAuthorized\" REST call." }, JsonRequestBehavior.AllowGet);
            }

            var repoGuid = new Guid(guid);

            var changeset = Request["changeset"];
            if (changeset == null)
            {
                return Json(new { success = false, error = "\"changeset\" parameter is required" }, JsonRequestBehavior.AllowGet);
            }

            using (DbConnectionPool.CreateManualConnection())
            {
                return WithError(() => Json(_checkinsScanningService.GetIssuesForChangesets(jiraUrl, repoGuid, changeset), JsonRequestBehavior.AllowGet));
            }
        }

        /// <summary>
        /// Lists the repositories stored for a JIRA URL. Unlike the other lookups, this call opens
        /// no manual DB connection itself.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetRepositoriesAuthorized()
        {
            var jiraUrl = Request["jiraurl"];
            if (jiraUrl == null)
            {
                return Json(new { success = false, error = "\"jiraurl\" parameter is required" }, JsonRequestBehavior.AllowGet);
            }

            return WithError(() => Json(_checkinsScanningService.GetRepositories(jiraUrl), JsonRequestBehavior.AllowGet));
        }

        /// <summary>
        /// Lists the project collections of a TFS server for the configuration form. Server URL,
        /// user name and password are required, and the domain is optional.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult FetchProjectCollections()
        {
            var tfsUrl = Request["tfsurl"];
            var hostedTfs = Request.Form["tfshosted"] == "true";
            var username = Request.Form["username"];
            var password = Request.Unvalidated.Form["password"];
            var domain = Request.Form["tfsdomain"];

            if (String.IsNullOrEmpty(tfsUrl) || String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
            {
                return Json(new { success = false, error = "Please provide TFS Server URL, User Name and Password." }, JsonRequestBehavior.AllowGet);
            }

            List<KeyValuePair<string, string>> collections;

            try
            {
                // An empty collection key is passed because collections are being listed and none
                // has been chosen yet.
                var credentials = new TfsCredentials(hostedTfs, tfsUrl, username, domain ?? "", password ?? "", string.Empty);

                var tfsCollectionSourceFactory = new TfsProjectCollectionSourceFactory();
                var projectCollectionSource = tfsCollectionSourceFactory.CreateProjectCollectionSource(credentials);
                collections = projectCollectionSource.GetTfsCollections();
                // Sorted by collection display name ignoring case, for example "alpha" before
                // "Beta".
                collections.Sort((o1, o2) => string.Compare(o1.Value, o2.Value, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                // The exception detail goes only to the debug log; the client gets a fixed message
                // pointing at URL and credentials.
                Log.Debug("A new exception was caught when retrieving the project collection list", ex);
                return Json(
                    new
                    {
                        success = false,
                        error = "Collection list cannot be retrieved - please check if TFS Server URL, User Name and Password are correct."
                    },
                    JsonRequestBehavior.AllowGet);
            }

            return Json(new
            {
                success = true,
                collections
            },
            JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Lists the projects of one collection. When only the collection name is posted, the
        /// collection key is first looked up by that name.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult FetchProjectNames()
        {
            var tfsUrl = Request["tfsurl"];
            var hostedTfs = Request.Form["tfshosted"] == "true";
            var username = Request.Form["username"];
            var password = Request.Unvalidated.Form["password"];
            var domain = Request.Form["tfsdomain"] ?? "";
            var collectionKey = Request.Form["collectionKey"];
            var collectionName = Request.Form["collectionName"];

            if (String.IsNullOrEmpty(tfsUrl) || String.IsNullOrEmpty(username) || String.IsNullOrEmpty(password))
            {
                return Json(new { success = false, error = "Please provide TFS Server URL, User Name and Password." }, JsonRequestBehavior.AllowGet);
            }

            if (string.IsNullOrEmpty(collectionName))
            {
                return Json(new { success = false, error = "Please select Project Collection." }, JsonRequestBehavior.AllowGet);
            }

            if (string.IsNullOrEmpty(collectionKey))
            {
                var credentials = new TfsCredentials(hostedTfs, tfsUrl, username, domain ?? "", password ?? "", string.Empty);

                var projectCollectionSource = new TfsProjectCollectionSourceFactory().CreateProjectCollectionSource(credentials);
                // Returns an Option; IsSome guards ValueUnsafe, and a name with no matching
                // collection returns an error naming it.
                var collectionKeyByCollectionNameIfSuchCollectionExists = projectCollectionSource.GetCollectionKeyByNameIfSuchCollectionExists(collectionName);
                if (collectionKeyByCollectionNameIfSuchCollectionExists.IsSome)
                {
                    collectionKey = collectionKeyByCollectionNameIfSuchCollectionExists.ValueUnsafe();
                }
                else
                {
                    return Json(new { success = false, error = string.Format("There is no collection with such name {0}", collectionName) }, JsonRequestBehavior.AllowGet);
                }
            }

            try
            {
                var credentials = new TfsCredentials(hostedTfs, tfsUrl, username, domain ?? "", password ?? "", collectionKey);
                var projects = TfsProjectsSourceFactory.CreateProjectsSource(credentials)
                    .GetProjects()
                    .Select(project => new KeyValuePair<string, string>(project.Id, project.Name))
                    .ToList();

                // The added blank pair ends up first after sorting, because an empty string
                // compares before any non-empty name.
                projects.Add(new KeyValuePair<string, string>(string.Empty, string.Empty));
                projects.Sort((o1, o2) => string.Compare(o1.Value, o2.Value, StringComparison.OrdinalIgnoreCase));

                return Json(new
                {
                    success = true,
                    projects
                },
                JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                Log.Debug("A new exception was caught when retrieving the projects list", ex);
                return Json(new { success = false, error = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }


        /// <summary>
        /// Lists the Git repositories in a collection through TfsGitClient. Only URL, credentials,
        /// collection and hosted flag are set on the temporary TfsRepository.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult FetchGitRepositories()
        {
            var tfsUrl = Request["tfsurl"];
            var username = Request["username"];
            var password = Request.Unvalidated["password"];
            // Convert.ToBoolean returns false for a missing value, accepts "true" or "false" in
            // any case, and throws FormatException for other text.
            var tfshosted = Convert.ToBoolean(Request["tfshosted"]);
            var collection = Request["collection"];

            if (string.IsNullOrEmpty(tfsUrl) || string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) ||
                string.IsNullOrEmpty(collection))
            {
                return Json(
                    new
                    {
                        success = false,
                        error = "Please provide TFS Server URL, User Name, Password and Project Collection."
                    }, JsonRequestBehavior.AllowGet);
            }

            var config = new TfsRepository
            {
                Url = tfsUrl,
                UserName = username,
                Password = password,
                Collection = collection,
                HostedTfs = tfshosted
            };

            List<Repository> repositories;

            try
            {
                repositories = TfsGitClient.FetchRepositories(config).ToList();
                // Sorting on project name joined to repo name groups repositories by project,
                // ordered by name within each project.
                repositories.Sort((x, y) => string.Compare(x.ProjectName + x.Name, y.ProjectName + y.Name, StringComparison.OrdinalIgnoreCase));
            }
            catch (HttpCommunicationException ex)
            {
                Log.Debug("A new exception was caught when retrieving the repository list", ex);
                return Json(
                    new
                    {
                        success = false,
                        error = "Repository list cannot be retrieved - please check if TFS Server URL, User Name and Password are correct."
                    },
                    JsonRequestBehavior.AllowGet);
            }

            return Json(new
            {
                success = true,
                repositories
            },
            JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Lets JIRA test its connection to this service; the service reads the request data and
        /// uses the crypto service. No manual DB connection is opened here.
        /// </summary>
        [LetMeIn]
        public JsonResult TestConnection() => WithError(() => Json(_checkinsScanningService.TestConnectionFromJira(Request, _cryptoService), JsonRequestBehavior.AllowGet));

        /// <summary>
        /// Asks the service to rescan a revision, as described by the request, inside a manual DB
        /// connection.
        /// </summary>
        [LetMeIn]
        public JsonResult Rescan()
        {
            Log.Info("Received call to rescan tfs checkins");
            using (DbConnectionPool.CreateManualConnection())
            {
                return WithError(() => Json(_checkinsScanningService.RescanRevision(Request, _cryptoService), JsonRequestBehavior.AllowGet));
            }
        }

        /// <summary>
        /// Runs op and turns any exception into a JSON error with the exception message. Every data
        /// endpoint that feeds JIRA and uses this wrapper reports failure the same way.
        /// </summary>
        private JsonResult WithError(Op op)
        {
            try
            {
                return op();
            }
            catch (Exception e)
            {
                Log.Debug("A new exception was caught when transforming the error response", e);
                // Status 400 lets callers detect failure from the HTTP status.
                // TrySkipIisCustomErrors keeps IIS from replacing this JSON body with its own
                // error page.
                Response.StatusCode = 400;
                Response.TrySkipIisCustomErrors = true;
                return Json(new { success = false, error = e.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Lets WithError defer building the JsonResult, so exceptions thrown while computing it
        /// happen inside the try block.
        /// </summary>
        delegate JsonResult Op();

        /// <summary>
        /// Model for the Index list view: every stored configuration.
        /// </summary>
        public class CheckinsScanningProfileListViewModel
        {
            public ICollection<JiraCheckinsScanConfig> ScanningProfiles;
        }

        /// <summary>
        /// Model for the Config view. ScanningProfile is null for a new configuration, and the two
        /// repository lists are filtered views of its RepoConfigs.
        /// </summary>
        public class CheckinsScanningProfileViewModel
        {
            public SyncProfile SyncProfile;
            public JiraCheckinsScanConfig ScanningProfile;
            public IEnumerable<TfsRepository> GitRepositories;
            public IEnumerable<TfsRepository> TfsRepositories;
        }
    }
}
