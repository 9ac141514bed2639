/*
 * Serves the HTML pages and JSON endpoints that create, configure and run synchronization profiles
 * linking a Jira project with a TFS project. Most JSON actions go through MaybeRun, which checks
 * that required form fields are non-empty, runs a delegate, and wraps the delegate's result or the
 * caught exception's message in a {success, data, error} object. OperateOnProfile and
 * OperateOnMapping build on MaybeRun: they load the profile named by the "guid" form field and,
 * for mapping actions, the field mapping named by "mappingid". Profile edits read form values into
 * the SyncProfile, save it through the profile service and then let VersionDiscover clear stored
 * versions when URLs changed. Initial synchronization is started, polled and stopped by writing
 * flags to the profile and reading its progress counters back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using Unity;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Sources;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Helpers;
using synchronizer.Mapping;
using synchronizer.Models;
using synchronizer.Resources;
using synchronizer.Security;
using synchronizer.Services;
using synchronizer.Services.Analytics;
using synchronizer.Tfs4jira2.Exceptions;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Services.DiscoverVersion;
using Log = log4net.ILog;
using LogManager = log4net.LogManager;

namespace synchronizer.Controllers
{
	/// <summary>
	/// Most services come in through the constructor. The two analytics services below are set by
	/// Unity through [Dependency] property injection, so they stay null if the controller is built
	/// without the container.
	/// </summary>
	public class TfsController : BaseController
	{
		/// <summary>
		/// One logger shared by every instance. It records failures caught in MaybeRun and the
		/// start of each initial synchronization.
		/// </summary>
		private static readonly Log Log = LogManager.GetLogger(typeof (TfsController));

		private readonly ISyncProfileService _syncProfileService;
		private readonly ITfsService _tfsService;
		private readonly IJiraService _jiraService;
		private readonly IInitialSynchronizationService _initialSynchronizationService;
		private readonly IInitialSyncLogService _initialSyncLogService;
		private readonly ILicenseService _licenseService;
		/// <summary>
		/// Concrete service rather than an interface. It is used only to invalidate the sprint
		/// cache in ClearJiraSprintsCache.
		/// </summary>
		private readonly JiraSprintsService _jiraSprintsService;
		private readonly IApplicationSettingsService _applicationSettingsService;
		/// <summary>
		/// Receives the event sent when an initial synchronization is started, with that run's
		/// direction.
		/// </summary>
		private readonly InitialSynchronizationAnalyticsService _analyticsService;

		/// <summary>
		/// TempData key set in SetSyncProfileEnabled when a draft profile is enabled. MVC keeps
		/// TempData for a following request, which can then read which profile the wizard just
		/// produced.
		/// </summary>
		public const string CreatedProfileGuidKey = "NEW_PROFILE_GUID";
		/// <summary>
		/// Property-injected; receives profile create, edit and wizard start, step and finish
		/// events.
		/// </summary>
		[Dependency]
		public IProfileConfigurationAnalyticsService ProfileConfigurationAnalyticsService { get; set; }
		[Dependency]
		public RemoteLinksAnalyticsService RemoteLinksAnalyticsService { get; set; }

		/// <summary>
		/// Stores each dependency unchanged. The settings service also goes to BaseController, and
		/// a copy is kept here for the settings actions at the end of the class.
		/// </summary>
		public TfsController(
			ITfsService tfsService, IJiraService jiraService, 
			ISyncProfileService syncProfileService, 
			IInitialSynchronizationService initialSynchronizationService,
			IInitialSyncLogService initialSyncLogService,
			ILicenseService licenseService,
			JiraSprintsService jiraSprintsService,
			IApplicationSettingsService applicationSettingsService,
			InitialSynchronizationAnalyticsService analyticsService)
			: base(applicationSettingsService)
		{
			_tfsService = tfsService;
			_jiraService = jiraService;
			_syncProfileService = syncProfileService;
			_initialSynchronizationService = initialSynchronizationService;
			_initialSyncLogService = initialSyncLogService;
			_licenseService = licenseService;
			_jiraSprintsService = jiraSprintsService;
			_applicationSettingsService = applicationSettingsService;
			_analyticsService = analyticsService;
		}

		/// <summary>
		/// A null id lists every profile with its error count. The id "new" opens an empty editor.
		/// Any other id is parsed as a GUID and the matching profile opens in the editor, or an
		/// error model is shown when the profile is missing or the id is not a GUID.
		/// </summary>
		[CustomAuthorize]
		public ActionResult Index(string id, CancellationToken cancellationToken)
		{
			CustomAuthorize.SetViewBag(ViewBag, HttpContext);

			// Exposes the Jira service to the Razor view so the view can make its own calls while
			// rendering.
			ViewBag.JiraService = _jiraService;

			if (id != null)
			{
				// The comparison is case-sensitive. "New" falls through to the GUID parse and ends
				// as "Incorrect GUID".
				if (id.Equals("new"))
				{
					ProfileConfigurationAnalyticsService.ManualProfileCreate();
					return View("SyncProfile");
				}
				try
				{
					// new Guid(string) throws FormatException for text that is not a GUID; the
					// catch below turns that into an error model.
					var profile = _syncProfileService.Get(new Guid(id));

					// An edit is counted for analytics only when the URL has no query string at
					// all. Any query parameter suppresses the event.
					var isEditMode = Request.QueryString.Count == 0;
					if (isEditMode)
					{
						ProfileConfigurationAnalyticsService.ManualProfileEdit();
					}

					// The TFS field metadata source is built only when the profile exists;
					// otherwise the view gets null.
					ViewBag.FieldMetaSource = profile == null ? null : TfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile));
					return View("SyncProfile", profile == null
					                           	? new SyncProfileErrorModel("Profile not found")
					                           	: new SyncProfileErrorModel(profile, profile.SynchronizationErrors.Count));
				}
				catch (FormatException)
				{
					return View("SyncProfile", new SyncProfileErrorModel("Incorrect GUID"));
				}
			}

			// ToList runs the projection, including every SynchronizationErrors.Count, while the
			// manual connection is still open inside the using block.
			using (DbConnectionPool.CreateManualConnection())
			{
				var profiles = _syncProfileService
					.GetAll(cancellationToken)
					.Select(profile => new SyncProfileErrorModel(profile, profile.SynchronizationErrors.Count))
					.ToList();

				return View(profiles);
			}
		}

		/// <summary>
		/// Shows the initial-sync page. A GUID that fails to parse or names no profile gives an
		/// empty InitialSyncModel. Otherwise the model gets the profile and the license that
		/// applies to it.
		/// </summary>
		[CustomAuthorize]
		public ActionResult InitialSync(string id)
		{
			CustomAuthorize.SetViewBag(ViewBag, HttpContext);

			try
			{
				var profile = _syncProfileService.Get(new Guid(id));

				return View(profile == null 
					? new InitialSyncModel() 
					: new InitialSyncModel(profile, _licenseService.GetLicense(profile)));
			}
			catch (FormatException)
			{
				return View(new InitialSyncModel());
			}
		}

		/// <summary>
		/// Copies an existing profile under a new name. Every failure, including the validation
		/// below, returns HTTP 400 with {error}. Success returns the new GUID and the editor URL
		/// the client redirects to.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult CloneSyncProfile()
		{
			try
			{
				if (Request.Form["guid"] == null)
					throw new Exception("Synchronization profile GUID cannot be null");
				if (string.IsNullOrWhiteSpace(Request.Form["name"]))
					throw new Exception("Synchronization profile name cannot be null nor empty");

				// Guid.Parse throws FormatException for a malformed value. The outer catch turns
				// it into a 400 response carrying that message.
				var guid = Guid.Parse(Request.Form["guid"]);
				var name = Request.Form["name"];

				var profile = _syncProfileService.Get(guid);
				if (profile == null)
					throw new Exception("Cannot find synchronization profile with GUID: " + guid);

				var clonedProfile = _syncProfileService.CreateNewSyncProfileBasedOnExisting(profile, name, false);
				return Json(new
				{
					success = true,
					guid = clonedProfile.Guid,
					redirectActionUrl = Url.Action("Index", "Tfs", new {id = clonedProfile.Guid})
				});
			}
			catch (Exception x)
			{
				// Stops IIS from replacing the 400 response body with its own error page, so the
				// client still receives the JSON error message.
				Response.TrySkipIisCustomErrors = true;
				Response.StatusCode = 400;
				return Json(new {error = x.Message});
			}
		}

		/// <summary>
		/// Calls the static JiraService.GetStatuses with the profile's stored URL and credentials,
		/// not the injected _jiraService. A missing profile still returns HTTP 200, with an {error}
		/// object.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetJiraStatuses(string guid)
		{
			var profile = guid != null ? _syncProfileService.Get(new Guid(guid)) : null;
			if (profile != null)
			{
				var statuses = JiraService.GetStatuses(profile.JiraUrl, profile.JiraUser, profile.JiraPassword);
				return Json(statuses, JsonRequestBehavior.AllowGet);
			}
			return Json(new {error = "Profile with GUID " + guid + " doesn't exist."}, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Does not run the synchronization itself. It validates the form, records the requested
		/// run on the profile, saves it and returns at once. Progress is then read through
		/// CheckInitialSynchronization.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult StartInitialSynchronization()
		{
			string
				guid = Request.Form["guid"],
				startDate = Request.Form["startDate"],
				endDate = Request.Form["endDate"],
				mode = Request.Form["mode"];
		    // An empty statuses value splits into a list holding one empty string, not an empty
		    // list.
		    var statuses = Request.Form["statuses"].Split(',').ToList();

			// Only the exact lowercase text "true" enables a direction; "True" or "1" count as
			// false.
			var jiraToTfs = Request.Form["jiraToTfs"] == "true";
			var tfsToJira = Request.Form["tfsToJira"] == "true";

			DateTime startDateTime;
			DateTime endDateTime;
			try
			{
				// Date problems are reported before the profile is even loaded, as {error} with a
				// message such as "Start date is out of range.".
				ParseStartAndEndTimes(startDate, endDate, out startDateTime, out endDateTime);
			}
			catch (Exception exception)
			{
				return Json(new { error = exception.Message });
			}

			// Unknown or empty mode text silently becomes the default mode rather than an error.
			var initalSynchronizationMode = ParseInitialSynchronizationMode(mode);

			var profile = guid != null ? _syncProfileService.Get(new Guid(guid)) : null;
			if (profile != null)
			{
				// The initial-sync fields are set on the profile first, then the read-only Jira
				// statuses are stored under its GUID, then the profile is saved. Analytics are
				// sent only after the save.
				profile.InitializeInitialSyncProfile(jiraToTfs, tfsToJira, startDateTime, endDateTime, initalSynchronizationMode);
				
				_initialSynchronizationService.SetJiraReadOnlyStatuses(profile.Guid, statuses);
				_syncProfileService.Save(profile);
				Log.Info("Initial Synchronization for profile '" + profile.Name + "' has started.");

                _analyticsService.SendSynchronizationStartedEvent(profile.InitialSyncDirection);
			}
			else
			{
				return Json(new {error = "Profile with GUID " + guid + " doesn't exist."});
			}

			// Success is an empty object, not the {success, data, error} shape MaybeRun builds.
			// Callers treat the absence of an error property as success.
			return Json(new {});
		}

		/// <summary>
		/// Only the exact strings "resync_update" and "resync_create" select a resync mode. For
		/// example, "RESYNC_UPDATE" or "" both give Default.
		/// </summary>
		private static InitialSynchronizationMode ParseInitialSynchronizationMode(string modeStr)
		{
			if (modeStr.Equals("resync_update"))
				return InitialSynchronizationMode.ResyncUpdate;
			if (modeStr.Equals("resync_create"))
				return InitialSynchronizationMode.ResyncCreate;

			return InitialSynchronizationMode.Default;
		}

		/// <summary>
		/// Wraps each ParseTime failure with "Start date " or "End date " so that ParseTime's
		/// sentence fragment reads as a full message. The range rules are then checked against the
		/// parsed values.
		/// </summary>
		private static void ParseStartAndEndTimes(string startDate, string endDate, out DateTime startDateTime, out DateTime endDateTime)
		{
			try
			{
				startDateTime = ParseTime(startDate);
			}
			catch (Exception exception)
			{
				throw new Exception("Start date " + exception.Message);
			}

			try
			{
				endDateTime = ParseTime(endDate);
			}
			catch (Exception exception)
			{
				throw new Exception("End date " + exception.Message);
			}

			// CompareTo returns 0 for equal values, so a start equal to the end is rejected along
			// with an end before the start.
			if (endDateTime.CompareTo(startDateTime) <= 0)
				throw new Exception("Start date must preceed end date");

			// DateTime.Now is local time. Both parsed values were converted with ToLocalTime in
			// ParseTime, so this comparison is local against local.
			if (endDateTime.CompareTo(DateTime.Now) > 0)
				throw new Exception("End date must not be set to future value");
		}

		/// <summary>
		/// Accepts year-month-day, a literal T, hour:minute, then a K time-zone part such as Z or
		/// +02:00. The result is converted to local time before the range check. Any parse error is
		/// replaced by a fragment that ParseStartAndEndTimes prefixes.
		/// </summary>
		private static DateTime ParseTime(string date)
		{
			DateTime fromDateValue;
			try
			{
				fromDateValue = DateTime.ParseExact(date, @"yyyy-MM-ddTHH\:mmK", CultureInfo.InvariantCulture).ToLocalTime();
			}
			catch (Exception)
			{
				throw new Exception(@"has incorrect format, it should be: yyyy-MM-ddTHH\:mmK");
			}

			// The year checked is the one after local conversion. Years outside 1753..9999 give
			// the fragment "is out of range.".
			if (fromDateValue.Year < 1753 || fromDateValue.Year > 9999)
			{
				throw new Exception("is out of range.");
			}

			return fromDateValue;
		}

		/// <summary>
		/// Hands the profile GUID as a string to the initial synchronization service. A missing
		/// profile returns {error}; success is an empty object.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult StopInitialSynchronization()
		{
			var guid = Request.Form["guid"];
			var profile = guid != null ? _syncProfileService.Get(new Guid(guid)) : null;
			if (profile != null)
			{
				_initialSynchronizationService.StopInitialSync(profile.Guid.ToString());
			}
			else
			{
				return Json(new {error = "Profile with GUID " + guid + " doesn't exist."});
			}

			return Json(new {});
		}

		/// <summary>
		/// Polled by the client while an initial sync runs. The two "started" flags are true only
		/// while a run is in progress and only for its direction. Times use the same pattern
		/// ParseTime accepts. Several keys begin with an upper-case letter, and the client must
		/// match them exactly as written.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult CheckInitialSynchronization(string guid)
		{
			var profile = guid != null ? _syncProfileService.Get(new Guid(guid)) : null;
			if (profile == null)
				return Json(new {error = "Profile with GUID " + guid + " doesn't exist."}, JsonRequestBehavior.AllowGet);

			return Json(new
			{
				isInitialSyncInProgress = profile.IsInitialSyncInProgress,
				jiraToTfsStarted = profile.IsInitialSyncInProgress && profile.InitialSyncDirection == SynchronizationDirection.JiraToTfs,
				tfsToJiraStarted = profile.IsInitialSyncInProgress && profile.InitialSyncDirection == SynchronizationDirection.TfsToJira,
				errorsLimitReached = profile.InitialSyncErrorsLimitReached,

				initialSyncStatus = profile.InitialSyncStatus,
				initialSyncIssuesTotal = profile.InitialSyncIssuesTotal,
				initialSyncIssuesProcessed = profile.InitialSyncIssuesProcessed,
				initialSyncIssuesSynchronized = profile.InitialSyncIssuesSynchronized,
				InitialSyncIssuesErrors = profile.InitialSyncIssuesErrors,
				InitialSyncStartTime = profile.InitialSyncJiraToTfsStartTime.GetDateAsString("yyyy-MM-ddTHH\\:mmK"),
				InitialSyncFinishTime = profile.InitialSyncJiraToTfsFinishTime.GetDateAsString("yyyy-MM-ddTHH\\:mmK"),

				initialSyncWorkItemsTotal = profile.InitialSyncWorkItemsTotal,
				initialSyncWorkItemsProcessed = profile.InitialSyncWorkItemsProcessed,
				initialSyncWorkItemsSynchronized = profile.InitialSyncWorkItemsSynchronized,
				InitialSyncWorkItemsErrors = profile.InitialSyncWorkItemsErrors,
				InitialSyncTfsToJiraStartTime = profile.InitialSyncTfsToJiraStartTime.GetDateAsString("yyyy-MM-ddTHH\\:mmK"),
				InitialSyncTfsToJiraFinishTime = profile.InitialSyncTfsToJiraFinishTime.GetDateAsString("yyyy-MM-ddTHH\\:mmK"),

				logs = _initialSyncLogService.GetLogsAndClearLogList(profile)
			}, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// The password is read through Request.Unvalidated so that ASP.NET request validation does
		/// not reject passwords containing characters such as "&lt;". A missing password is sent as
		/// an empty string.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult TestJira()
		{
			var user = Request.Form["user"];
			var pwd = Request.Unvalidated.Form["password"];
			var url = Request.Form["url"].TrimEndingSlash();

			// Only url is required. On success the response carries data null, because the
			// delegate returns nothing.
			return MaybeRun(new[] { "url" }, () =>
			{
				_jiraService.TestConnection(url, user, pwd ?? "");
				return null;
			});
		}

		/// <summary>
		/// The url and user fields are required. A missing domain or password is replaced by an
		/// empty string inside TestTfsConnection.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult TestTfs()
		{
			var hostedTfs = Request.Form["hostedtfs"] == "true";
			var user = Request.Form["user"];
			var domain = Request.Form["domain"];			
			var password = Request.Unvalidated.Form["password"];

			var url = Request.Form["url"];

			return MaybeRun(new[] { "url", "user" }, () =>
			{
				TestTfsConnection(hostedTfs, url, user, domain, password);
				return null;
			});
		}

		/// <summary>
		/// Turns each project JSON object from Jira into a pair of its "key" and "name" values. The
		/// client receives them as a list under data.projects.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetJiraProjects()
		{
			var user = Request.Form["user"];
			var pwd = Request.Unvalidated.Form["password"];
			var url = Request.Form["url"].TrimEndingSlash();

			return MaybeRun(new[] { "url" }, () =>
			{
				var projectsList = new List<KeyValuePair<string, string>>();
				var projects = _jiraService.GetProjects(url, user, pwd);
				projectsList.AddRange(projects.Select(p =>
					new KeyValuePair<string, string>(p["key"].Value<string>(), p["name"].Value<string>())));
				return new
				{
					projects = projectsList
				};
			});
		}

		/// <summary>
		/// Not wrapped in MaybeRun. A missing or malformed guid, or a failing Jira call, therefore
		/// surfaces as an exception instead of {success:false}. The server info is returned as its
		/// string form.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetJiraServerInfo()
		{
			var profile = _syncProfileService.Get(Guid.Parse(Request.Form["guid"]));

			var result = _jiraService.GetServerInfo(profile);
			return Json(new { success = true, serverInfo = result.ToString() }, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Asks Jira for the fields matched against "customfield_" in the given project, using
		/// credentials from the form rather than from a stored profile.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetJiraCustomFields()
		{
			var user = Request.Form["user"];
			var pwd = Request.Unvalidated.Form["password"];
			var proj = Request.Form["project"];
			var url = Request.Form["url"].TrimEndingSlash();

			return MaybeRun(new[] { "url", "project" }, () => new
			{
				fields = _jiraService.GetFieldsWithKeyLike("customfield_", url, proj, user, pwd)
			});
		}

		/// <summary>
		/// Creates and stores a bare Draft profile with a new GUID and a 60 sync interval before
		/// any connection data exists. The wizard step is taken from the form when present,
		/// otherwise 0. A non-integer step makes int.Parse throw, giving {success:false}.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult AddNewDraftSyncProfile()
		{
			var guid = Guid.NewGuid();

			try
			{
				var syncProfile = new SyncProfile(guid)
				{
					State = SyncProfileState.Draft,
					ProfileWizardStep = Request.Form["profilewizardstep"] != null
						? int.Parse(Request.Form["profilewizardstep"])
						: 0,
					SyncInterval = 60,
					Name = Request.Form["name"]
				};
				_syncProfileService.Add(syncProfile);

				ProfileConfigurationAnalyticsService.WizardStarted();

				return Json(new { success = true, guid }, JsonRequestBehavior.AllowGet);
			}
			catch (Exception x)
			{
				return Json(new { success = false, error = x.Message }, JsonRequestBehavior.AllowGet);
			}
		}

        /// <summary>
        /// Returns only each profile's GUID and name, for pickers that do not need full profile
        /// data.
        /// </summary>
        [CustomAuthorizeForJson]
        public JsonResult GetAllProfiles(CancellationToken cancellationToken)
        {
            var profiles = _syncProfileService.GetAll(cancellationToken);
            return Json(profiles
                .Select(profile => new
                {
                    guid = profile.Guid,
                    name = profile.Name,
                }), JsonRequestBehavior.AllowGet);
        }

		/// <summary>
		/// The VersionDiscover is created before the form is applied, and
		/// ClearVersionsIfUrlsChanged runs after the save. The update actions below keep the same
		/// order, and it should be kept when changing them.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult AddNewSyncProfile(CancellationToken cancellationToken)
		{
			var guid = Guid.NewGuid();
			try
			{
				var syncProfile = new SyncProfile(guid);
				var versionDiscover = new VersionDiscover(syncProfile, new VersionSaver(syncProfile));

				SetProfileFields(syncProfile, Request);

				var enabled = Request.Form["enabled"];
				// The profile is Enabled only for the exact value "true"; a missing or other value
				// stores it Disabled.
				syncProfile.State = enabled != null && enabled.Equals("true")
					                    ? SyncProfileState.Enabled
					                    : SyncProfileState.Disabled;

				// Verify runs before the defaults and the TFS test, so an invalid profile throws
				// and is never added.
				syncProfile.Verify();

				// Default settings
				syncProfile.SyncDirection = 3;
				// Both values are forced to 3 after SetProfileFields, so any syncdirection or
				// attachmentmappingmode sent with the form is overwritten on creation.
				syncProfile.AttachmentMappingMode = 3;

				// Throws if the TFS credentials cannot produce an authorized identity. The profile
				// is then not added, and the client gets the error text.
				TestTfsConnection(
					syncProfile.HostedTfs, syncProfile.TfsUrl, syncProfile.TfsUser, 
					syncProfile.TfsDomain, syncProfile.TfsPassword);

				_syncProfileService.Add(syncProfile);
				// Default mappings need the stored profile, so they are added only after Add.
				_syncProfileService.AddDefaultMappings(syncProfile, cancellationToken);
				versionDiscover.ClearVersionsIfUrlsChanged(syncProfile);
				return Json(new {success = true, guid}, JsonRequestBehavior.AllowGet);
			}
			catch (Exception x)
			{
				return Json(new {success = false, error = x.Message}, JsonRequestBehavior.AllowGet);
			}
		}

		/// <summary>
		/// Copies the editor form into the profile. Text fields are always overwritten, becoming
		/// null when absent. Numeric fields keep their current value when absent, but throw
		/// FormatException from int.Parse when present and not numeric. Flags are true only for
		/// "true".
		/// </summary>
		private void SetProfileFields(SyncProfile profile, HttpRequestBase request)
		{
			profile.Name = request.Form["name"];
			int interval;
			// request["interval"] searches the query string and other request collections as well
			// as the form. A missing or non-numeric interval leaves the current interval
			// unchanged.
			if (int.TryParse(request["interval"], out interval))
			{
				profile.SyncInterval = interval;
			}
			profile.JiraPassword = request.Unvalidated.Form["jirapassword"];
			profile.JiraProject = request.Form["jiraproject"];
			profile.JiraTfsCustomFieldId = request.Form["jiratfscfid"];
			profile.JiraUrl = request.Form["jiraurl"].TrimEndingSlash();
			profile.OnDemandJira = request.Form["jiraondemand"] != null &&
			                       request.Form["jiraondemand"].Equals("true");
			profile.JiraUser = request.Form["jirauser"];

			profile.TfsUrl = request.Form["tfsurl"];
			profile.TfsUser = request.Form["tfsuser"];
			profile.TfsDomain = request.Form["tfsdomain"];
			profile.TfsPassword = request.Unvalidated.Form["tfspassword"];
			profile.TfsCollection = request.Form["tfscollectionid"];
			profile.TfsJiraCustomFieldName = request.Form["tfsjiracfname"];
			profile.HostedTfs = request.Form["hostedtfs"] != null && request.Form["hostedtfs"].Equals("true");
			profile.UseTfsHistory = request.Form["usehistory"] != null && request.Form["usehistory"].Equals("true");

			// An empty reporter field is stored as null. GetProfileDetails treats null as "no
			// reporter configured" and skips its lookup.
			profile.TfsJiraReporter = request.Form["tfsjirareporter"].IsNullOrEmpty() ? null : request.Form["tfsjirareporter"];

			profile.TfsProject = request.Form["tfsproject"];

			profile.SyncDirection = request.Form["syncdirection"] != null
				                        ? int.Parse(request.Form["syncdirection"])
				                        : profile.SyncDirection;
			profile.CommentSyncDirection = request.Form["commentsyncdirection"] != null
				                               ? int.Parse(request.Form["commentsyncdirection"])
				                               : profile.CommentSyncDirection;
			profile.SubtaskSyncDirection = request.Form["subtasksyncdirection"] != null
				                               ? int.Parse(request.Form["subtasksyncdirection"])
				                               : profile.SubtaskSyncDirection;
			profile.AttachmentMappingMode = request.Form["attachmentmappingmode"] != null
				                                ? int.Parse(request.Form["attachmentmappingmode"])
				                                : profile.AttachmentMappingMode;
			profile.RemoteLinksMappingMode = request.Form["remotelinksmappingmode"] != null
				                                 ? int.Parse(request.Form["remotelinksmappingmode"])
				                                 : profile.RemoteLinksMappingMode;
			profile.ProfileWizardStep = request.Form["profilewizardstep"] != null
				                            ? int.Parse(request.Form["profilewizardstep"])
				                            : profile.ProfileWizardStep;
		}

		/// <summary>
		/// Sends time-on-step analytics only when the session already holds a DateTime under
		/// "laststepchange". When the key is absent, nothing is recorded and the key is not set
		/// here. stepIndex is 1-based: 1 names the first wizard step, while 0 or a value past the
		/// end gives null and is reported as "unknown".
		/// </summary>
		private void WizardStepChanged(int stepIndex)
		{
			if (!(HttpContext.Session["laststepchange"] is DateTime))
			{
				return;
			}

			var lastStepChange = (DateTime) HttpContext.Session["laststepchange"];
			// Measures the time since the previous step change, then stores the current UTC time,
			// so the next step is timed from now.
			var timeSpentOnStep = DateTime.UtcNow - lastStepChange;
			HttpContext.Session["laststepchange"] = DateTime.UtcNow;

			var stepName = WizardStep.Steps.Select(step => step.Id).ElementAtOrDefault(stepIndex - 1);
			ProfileConfigurationAnalyticsService.StepFinished(stepName ?? "unknown", timeSpentOnStep);
		}

		/// <summary>
		/// Saves partial wizard data. It forces the Draft state and skips Verify and the TFS
		/// connection test, so incomplete profiles can be stored between steps.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult UpdateDraftSyncProfile()
		{
			return OperateOnProfile(null, profile =>
				{
					profile.State = SyncProfileState.Draft;
					var versionDiscover = new VersionDiscover(profile, new VersionSaver(profile));

					SetProfileFields(profile, Request);
					_syncProfileService.Save(profile);

					versionDiscover.ClearVersionsIfUrlsChanged(profile);

					// Wizard timing analytics are sent only after the profile was saved, and only
					// when the step field is present.
					if (Request.Form["profilewizardstep"] != null)
					{
						WizardStepChanged(int.Parse(Request.Form["profilewizardstep"]));
					}

					return null;
				});
		}

		/// <summary>
		/// Every existing mapping is removed first, so the profile ends up with only the default
		/// set.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult SetDefaultMappings(CancellationToken cancellationToken)
		{
			return OperateOnProfile(null, profile =>
				{
					_syncProfileService.RemoveAllMappings(profile);
					_syncProfileService.AddDefaultMappings(profile, cancellationToken);
					return null;
				});
		}

		/// <summary>
		/// Unlike the draft update, this runs Verify and a live TFS connection test before saving,
		/// and leaves the profile's state unchanged.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult UpdateSyncProfile()
		{
			return OperateOnProfile(null, profile =>
				{
					var versionDiscover = new VersionDiscover(profile, new VersionSaver(profile));

					SetProfileFields(profile, Request);
					profile.Verify();

					TestTfsConnection(
						profile.HostedTfs, profile.TfsUrl, profile.TfsUser,
						profile.TfsDomain, profile.TfsPassword);

					_syncProfileService.Save(profile);

					versionDiscover.ClearVersionsIfUrlsChanged(profile);

					return null;
				});
		}

		/// <summary>
		/// Returns the stored Active Directory settings, including the login and password, for the
		/// settings dialog.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetActiveDirectoryConfiguration()
		{
			return OperateOnProfile(null, profile => new
				{
					useCustomAdUserProperty = profile.UseCustomAdUserProperty,
					adIdentityType = profile.CustomAdIdentityType,
					adHost = profile.CustomAdHost,
					adLogin = profile.CustomAdLogin,
					adPassword = profile.CustomAdPassword
				});
		}

		/// <summary>
		/// When custom AD lookup is enabled, getIdentityType is called on the submitted type and
		/// its result is discarded. Any exception it throws ends the action before Save, and the
		/// client receives the message.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult SetActiveDirectoryConfiguration()
		{
			return OperateOnProfile(null, profile =>
				{
					profile.UseCustomAdUserProperty = string.Equals("true", Request.Form["enabled"]);
					if (profile.UseCustomAdUserProperty)
						TfsIdentityCaster.getIdentityType(Request.Form["type"]);

					profile.CustomAdIdentityType = Request.Form["type"];
					profile.CustomAdHost = Request.Form["host"];
					profile.CustomAdLogin = Request.Form["user"];
					profile.CustomAdPassword = Request.Unvalidated.Form["password"];

					_syncProfileService.Save(profile);
					return null;
				});
		}

		/// <summary>
		/// Checks AD settings without storing them. A throwaway profile with a new GUID copies the
		/// stored one and takes host, login and password from the form. Opening the domain and
		/// disposing it is the whole test.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult TestActiveDirectoryConfiguration()
		{
			return OperateOnProfile(null, profile =>
				{
					var adProfile = new SyncProfile(Guid.NewGuid(), profile)
						                {
							                CustomAdHost = Request.Form["host"],
							                CustomAdLogin = Request.Form["user"],
							                CustomAdPassword = Request.Unvalidated.Form["password"]
						                };

					TfsIdentityCaster.getIdentityType(Request.Form["type"]);
					using (TfsIdentityCaster.openDomain(adProfile))
					{
						Log.Debug("Connected to domain " + adProfile);
						return null;
					}
				});
		}

		/// <summary>
		/// A Draft profile being enabled is the end of the wizard. Its GUID goes into TempData and
		/// the finish event is sent before SetEnabled changes the state.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult SetSyncProfileEnabled()
		{
			return OperateOnProfile(null, profile =>
				{
					if (profile.State == SyncProfileState.Draft)
					{
						TempData[CreatedProfileGuidKey] = profile.Guid;
						ProfileConfigurationAnalyticsService.WizardFinished();
					}

					var enabled = Request.Form["enabled"];
					// A missing value or any text but "true" disables the profile.
					_syncProfileService.SetEnabled(profile, enabled != null && enabled.Equals("true"));

					return null;
				});
		}

		/// <summary>
		/// Deletes through the profile service; the client receives data null on success.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult DeleteSyncProfile()
		{
			return OperateOnProfile(null, profile =>
				{
					_syncProfileService.Delete(profile);
					return null;
				});
		}

		/// <summary>
		/// The credentials are built with an empty collection, because the collection is what this
		/// call lists. A missing domain or password becomes an empty string.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetTfsProjectCollections()
		{
			var hostedTfs = Request.Form["hostedtfs"] == "true";
			var user = Request.Form["user"];
			var pwd = Request.Unvalidated.Form["password"];
			var domain = Request.Form["domain"];
			var url = Request.Form["url"];

			var tfsProjectCollectionSourceFactory = new TfsProjectCollectionSourceFactory();

			return MaybeRun(new[] { "url", "user" }, () =>
			{
				var projectCollectionList = tfsProjectCollectionSourceFactory
					.CreateProjectCollectionSource(
						new TfsCredentials(hostedTfs, url, user, domain ?? "", pwd ?? string.Empty, string.Empty)
						)
					.GetTfsCollections();
				return new
				{
					projectCollections = projectCollectionList
				};
			});
		}

		/// <summary>
		/// The url, collection and user fields are required. Each project is sent as a pair of its
		/// Id and Name.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetTfsProjects()
		{
			var hostedTfs = Request.Form["hostedtfs"] == "true";
			var user = Request.Form["user"];
			var pwd = Request.Unvalidated.Form["password"];
			var domain = Request.Form["domain"];
			var collection = Request.Form["collection"];
			var url = Request.Form["url"];

			return MaybeRun(new[] { "url", "collection", "user" }, () =>
			{
				var projectsSource =
					TfsProjectsSourceFactory.CreateProjectsSource(
						new TfsCredentials(hostedTfs, url, user, domain ?? string.Empty, pwd ?? string.Empty, collection));

				var tfsInstanceProjects =
					projectsSource.GetProjects().Select(project => new KeyValuePair<string, string>(project.Id, project.Name));

				return new
				{
					projects = tfsInstanceProjects
				};
			});
		}

		/// <summary>
		/// The credentials and field source are built before MaybeRun, so constructing the source
		/// runs even when a required field turns out to be missing.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetTfsCustomFields(CancellationToken cancellationToken)
		{
			var hostedTfs = Request.Form["hostedtfs"] == "true";
			var user = Request.Form["user"];
			var pwd = Request.Unvalidated.Form["password"];
			var proj = Request.Form["project"];
			var collection = Request.Form["collection"];
			var domain = Request.Form["domain"];
			var url = Request.Form["url"];

			var tfsCredentials = new TfsCredentials(hostedTfs, url, user, domain ?? string.Empty, pwd ?? string.Empty, collection);
			var customFieldsSource = TfsFieldsSourceFactory.CreateFieldsSource(tfsCredentials);

			return MaybeRun(new[] { "url", "collection", "project", "user" }, () => new
				{
					fields = customFieldsSource.GetCustomFields(proj, cancellationToken)
				});
		}

		/// <summary>
		/// Request.Params is used here, so without-system-fields may come from the query string.
		/// Only the exact value "true" hides the system fields.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetAllFields(CancellationToken cancellationToken)
		{
			var parameter = Request.Params["without-system-fields"];
			var withSystemFields = !string.Equals("true", parameter);
			
			return OperateOnProfile(null, profile =>
			{
				// Creates the default subtask mapping first, if absent, so callers of this
				// endpoint always see it on the profile.
				_syncProfileService.AddDefaultSubtasksMappingIfAbsent(profile, cancellationToken);

				var tfsFieldsSource = TfsFieldsSourceFactory
					.CreateFieldsSource(new TfsCredentials(
					                    	profile.HostedTfs, 
											profile.TfsUrl, 
											profile.TfsUser, 
											profile.TfsDomain,
											profile.TfsPassword, 
											profile.TfsCollection));

				// With system fields hidden, the profile's work item type field and System.State
				// are removed from the TFS list. The rest is sorted by display name.
				var tfsFields = tfsFieldsSource.GetAllFields(profile.TfsProject, cancellationToken)
					.Where(tfsfield => withSystemFields
					                   || !(tfsfield.Key.Equals(profile.TfsWorkItemTypeField) ||
					                        tfsfield.Key.Equals("System.State")))
					.OrderBy(tfsfield => tfsfield.Value)
					.ToList();

				// The Jira attachment field is always excluded. The issuetype field and the
				// subtask issue type and status pseudo-fields are excluded only when system fields
				// are hidden. The list is sorted by display name.
				var jiraFields = _jiraService.GetFieldsWithKeyLike(profile, null)
					.Where(jirafield => !jirafield.Key.Equals("attachment")
					                    && (withSystemFields
					                        || !(jirafield.Key.Equals("issuetype") ||
					                             jirafield.Key.Equals("###TFS4JIRA###.JIRA.subtask.issuetype") ||
					                             jirafield.Key.Equals("###TFS4JIRA###.JIRA.Status"))))
					.OrderBy(jirafield => jirafield.Value)
					.ToList();

				return new
					{
						tfsFields, jiraFields, 
						syncDirection = profile.SyncDirection,
						attachmentMappingMode = profile.AttachmentMappingMode,
						commentSyncDirection = profile.CommentSyncDirection,
						subtaskSyncDirection = profile.SubtaskSyncDirection,
						subtaskLinkType = profile.TfsLinkTypeForSubtasks,
						remoteLinksMappingMode = profile.RemoteLinksMappingMode
					};
			});
		}

		/// <summary>
		/// Flattens each link type usable for subtasks into its reference name and its forward and
		/// reversed end names.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetLinkTypes(CancellationToken cancellationToken)
		{
			return OperateOnProfile(null, profile =>
				{
					var linkTypes = TfsLinkTypesViewSourceFactory
						.GetLinkTypesSourceSource(new SynchronizationProfile(profile))
						.GetLinkTypesForSubtasks(cancellationToken);

					var result = new List<object>();
					foreach (var linkType in linkTypes)
					{
						result.Add(new
							{
								name = linkType.ReferenceName,
								forwardName = linkType.ForwardEndName,
								backwardName = linkType.ReversedEndName
							});
					}

					return new
						{
							linkTypes = result
						};
				});
		}

		/// <summary>
		/// Stores the numeric sync direction from the form and echoes the saved value back. A
		/// non-integer makes int.Parse throw, giving {success:false}.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult SetSyncDirection()
		{
			return OperateOnProfile(new[] { "syncdirection" }, profile =>
				{
					var syncDirection = Request.Form["syncdirection"];
					profile.SyncDirection = int.Parse(syncDirection);
					_syncProfileService.Save(profile);
					return new { syncDirection = profile.SyncDirection };
				});
		}

		/// <summary>
		/// Same pattern as SetSyncDirection, for the comment sync direction.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult SetCommentSyncDirection()
		{
			return OperateOnProfile(new[] { "commentsyncdirection" }, profile =>
				{
					var commentSyncDirection = Request.Form["commentsyncdirection"];
					profile.CommentSyncDirection = int.Parse(commentSyncDirection);
					_syncProfileService.Save(profile);
					return new { commentSyncDirection = profile.CommentSyncDirection };
				});
		}

		/// <summary>
		/// Same pattern, for the subtask sync direction.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult SetSubtaskSyncDirection()
		{
			return OperateOnProfile(new[] { "subtasksyncdirection" }, profile =>
				{
					var subtaskSyncDirection = Request.Form["subtasksyncdirection"];
					profile.SubtaskSyncDirection = int.Parse(subtaskSyncDirection);
					_syncProfileService.Save(profile);
					return new { subtaskSyncDirection = profile.SubtaskSyncDirection };
				});
		}

		/// <summary>
		/// Stores the link type reference name as sent, with no parsing or check against the TFS
		/// link types.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult SetSubtaskLinkType()
		{
			return OperateOnProfile(new[] { "subtasklinktype" }, profile =>
				{
					var subtaskLinkType = Request.Form["subtasklinktype"];
					profile.TfsLinkTypeForSubtasks = subtaskLinkType;
					_syncProfileService.Save(profile);
					return new { subtaskLinkType = profile.TfsLinkTypeForSubtasks };
				});
		}

		/// <summary>
		/// Same pattern, for the attachment mapping mode.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult SetAttachmentMappingMode()
		{
			return OperateOnProfile(new[] { "attachmentmappingmode" }, profile =>
				{
					var attachmentMappingMode = Request.Form["attachmentmappingmode"];
					profile.AttachmentMappingMode = int.Parse(attachmentMappingMode);
					_syncProfileService.Save(profile);
					return new { attachmentMappingMode = profile.AttachmentMappingMode };
				});
		}

		/// <summary>
		/// Saves the new mode before sending the remote-links analytics event, so the event sees
		/// the stored value.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult SetRemoteLinksMappingMode()
		{
			return OperateOnProfile(new[] { "remotelinksmappingmode" }, profile =>
				{
					var remoteLinksMappingModeString = Request.Form["remotelinksmappingmode"];
					var remoteLinksMappingMode = int.Parse(remoteLinksMappingModeString);
					profile.RemoteLinksMappingMode = remoteLinksMappingMode;
					_syncProfileService.Save(profile);
					RemoteLinksAnalyticsService.MappingModeChanged(new SynchronizationProfile(profile));
					return new { remoteLinksMappingMode = profile.RemoteLinksMappingMode };
				});
		}

		/// <summary>
		/// Adds a mapping between the given Jira and TFS field ids. It returns the whole refreshed
		/// mapping list together with the new mapping's id.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult MapFields(CancellationToken cancellationToken)
		{
			return OperateOnProfile(new[] { "jira", "tfs" }, profile =>
				{
					var jiraFieldId = Request.Form["jira"];
					var tfsFieldId = Request.Form["tfs"];

					var fieldMapping = _syncProfileService.AddMapping(profile, jiraFieldId, tfsFieldId, cancellationToken);
					return new { fieldMappings = ListFieldMappings(profile), id = fieldMapping.Id };
				});
		}

		[CustomAuthorizeForJson]
		public JsonResult GetMappedFields()
		{
			// An empty array has the same effect as null here: only guid is required.
			return OperateOnProfile(new string[0], profile => new { fieldMappings = ListFieldMappings(profile) });
		}

		/// <summary>
		/// Input validation is off because default values may contain markup that request
		/// validation would reject.
		/// </summary>
		[CustomAuthorizeForJson, ValidateInput(false)]
		public JsonResult SetFieldDefault()
		{
			return OperateOnMapping(new[] { "what" }, (profile, mapping) =>
				{
					var what = Request.Form["what"];
					var value = Request.Form["value"];

					// Any value of "what" other than exactly "jira" sets the TFS-side default.
					if ("jira".Equals(what))
					{
						_syncProfileService.SetMappingJiraDefault(profile, mapping, value);
					}
					else
					{
						_syncProfileService.SetMappingTfsDefault(profile, mapping, value);
					}

					return null;
				});
		}

		[CustomAuthorizeForJson]
		public JsonResult UnmapFields()
		{
			// The profile returned by RemoveMapping replaces the local one. ListFieldMappings
			// reloads it by GUID in any case.
			return OperateOnProfile(new[] { "id" }, profile =>
				{
					var id = Request.Form["id"];
					profile = _syncProfileService.RemoveMapping(profile, int.Parse(id));
					return new { fieldMappings = ListFieldMappings(profile) };
				});
		}

		[CustomAuthorizeForJson]
		public JsonResult SetMappingMode()
		{
			return OperateOnMapping(new[] { "mode" }, (profile, mapping) =>
				{
					var mode = Request.Form["mode"];
					_syncProfileService.SetMappingMode(profile, mapping, int.Parse(mode));
					return null;
				});
		}

		[CustomAuthorizeForJson]
		public JsonResult SetMappingDirection()
		{
			return OperateOnMapping(new[] { "direction" }, (profile, mapping) =>
				{
					var direction = Request.Form["direction"];
					_syncProfileService.SetMappingDirection(profile, mapping, int.Parse(direction));
					return null;
				});
		}

		/// <summary>
		/// bool.TryParse accepts "true" or "false" in any letter case. Anything else throws a
		/// WebException, which MaybeRun turns into {success:false} with its message.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult SetTfsListSeparator()
		{
			return OperateOnMapping(new [] { "useCustomSeparator" }, (profile, mapping) =>
			{
				bool useCustomSeparator;
				if (!bool.TryParse(Request.Form["useCustomSeparator"], out useCustomSeparator))
				{
					throw new WebException("Invalid data passed as value of useCustomSeparator checkbox");
				}

				_syncProfileService.SetTfsListSeparator(profile, mapping, useCustomSeparator);
				return null;
			});
		}

		[CustomAuthorizeForJson]
		public JsonResult UpdateMappingFields(CancellationToken cancellationToken)
		{
			// Both field ids are required and are passed to the service, which updates the mapping
			// in place.
			return OperateOnMapping(new[] { "jiraField", "tfsField" }, (profile, mapping) =>
				{
					var jiraFieldId = Request.Form["jiraField"];
					var tfsFieldId = Request.Form["tfsField"];

					_syncProfileService.UpdateMappingFields(profile, mapping, jiraFieldId, tfsFieldId, cancellationToken);
					return null;
				});
		}

		/// <summary>
		/// Validation is off so the mapped values, which may contain markup, pass through
		/// unchanged.
		/// </summary>
		[CustomAuthorizeForJson, ValidateInput(false)]
		public JsonResult GetMappedValues()
		{
			return OperateOnMapping(null, (profile, mapping) => new {mappedValues = ListMappedValues(mapping)});
		}

		/// <summary>
		/// Returns the issue-type mapping. If the profile has none, it is created as issuetype to
		/// System.WorkItemType, so the first call changes stored data.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetTypeMapping(CancellationToken cancellationToken)
		{
			return OperateOnProfile(null,
			                        profile =>
				                        {
					                        var mapping = profile.FieldMappings.FirstOrDefault(x => x.IsIssueTypeMapping) ??
					                                      _syncProfileService.AddMapping(profile, "issuetype",
					                                                                     "System.WorkItemType", cancellationToken);
					                        return GetMappingDetails(profile, mapping, cancellationToken);
				                        });
		}

		/// <summary>
		/// Finds the state mapping by its Jira pseudo-field id. When absent, it is created against
		/// System.State.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetStateMapping(CancellationToken cancellationToken)
		{
			return OperateOnProfile(null,
			                        profile =>
				                        {
					                        var mapping = profile.FieldMappings.FirstOrDefault(x =>
					                                                                           string.Equals(x.JiraField,
					                                                                                         "###TFS4JIRA###.JIRA.Status")) ??
					                                      _syncProfileService.AddMapping(profile,
					                                                                     "###TFS4JIRA###.JIRA.Status",
					                                                                     "System.State", cancellationToken);
					                        return GetMappingDetails(profile, mapping, cancellationToken);
				                        });
		}

		/// <summary>
		/// After the default subtask mapping is ensured, the mapping is searched in a freshly
		/// loaded profile rather than the one passed in. That way a mapping just added by the
		/// service is found.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetSubtaskMapping(CancellationToken cancellationToken)
		{
			return OperateOnProfile(null,
			                        profile =>
				                        {
					                        _syncProfileService.AddDefaultSubtasksMappingIfAbsent(profile, cancellationToken);
					                        var mapping = _syncProfileService.Get(profile.Guid).FieldMappings
																	.FirstOrDefault(x => string.Equals(x.JiraField, "###TFS4JIRA###.JIRA.subtask.issuetype"));
					                        return GetMappingDetails(profile, mapping, cancellationToken);
				                        });
		}

		[CustomAuthorizeForJson]
		public JsonResult GetMapping(CancellationToken cancellationToken)
		{
			// The only mapping action that needs a cancellation token, so it uses the
			// token-carrying variant of OperateOnMapping.
			return OperateOnMappingWithCancellationToken(null, GetMappingDetails, cancellationToken);
		}

		/// <summary>
		/// Combines Jira and TFS metadata for one mapping into the data the mapping dialog needs.
		/// isValueMappable is true only when both sides list allowed values. useCustomSeparator is
		/// true exactly when the TFS list separator is ";".
		/// </summary>
		private object GetMappingDetails(
			SyncProfile profile,
			FieldMapping mapping,
			CancellationToken cancellationToken)
		{
			var jiraFieldMeta = _jiraService.GetFieldMetadata(profile, mapping);
			var tfsFieldMeta = TfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile)).GetFieldMetadata(mapping, cancellationToken);
			return new
				{
					mappedValues = ListMappedValues(mapping),
					tfsFieldMeta,
					jiraFieldMeta = _jiraService.GetFieldMetadata(profile, mapping),
					mappingId = mapping.Id,
					jiraDefaultValue = mapping.JiraDefaultValue,
					tfsDefaultValue = mapping.TfsDefaultValue,
					mappingDirection = mapping.MappingDirection,
					mappingMode = mapping.MappingMode,
					isUserMapping = mapping.IsUserMapping(jiraFieldMeta, tfsFieldMeta),
					isValueMappable = jiraFieldMeta.AllowedValues != null && tfsFieldMeta.AllowedValues != null,
					isMappableToTfs = mapping.IsMappableToTfs(),
					isMappableToJira = mapping.IsMappableToJira(jiraFieldMeta),
					isTreePath = mapping.IsTreePathMapping,
					jiraType = mapping.JiraType,
					tfsType = mapping.TfsType,
					tfsListSeparator = mapping.TfsListSeparator,
					useCustomSeparator = mapping.TfsListSeparator == ";",
					jiraFieldIsArray = jiraFieldMeta.IsArrayType,
					jiraFieldIsText = mapping.IsTextMapping || mapping.IsHtmlMapping,
				};
		}

		/// <summary>
		/// Validation is off so values containing markup can be mapped. Duplicates are permitted
		/// only for the exact value "true".
		/// </summary>
		[CustomAuthorizeForJson, ValidateInput(false)]
		public JsonResult MapValues()
		{
			return OperateOnMapping(new[] { "jira", "tfs" }, (profile, mapping) =>
				{
					var jiraValue = Request.Form["jira"];
					var tfsValue = Request.Form["tfs"];
					var allowDuplicates = Request.Form["allowDuplicates"] == "true";

					var valueMapping = _syncProfileService.AddValueMappingToMapping(profile, mapping, jiraValue, tfsValue, allowDuplicates);
					return new { mappedValues = ListMappedValues(mapping), id = valueMapping.Id };
				});
		}

		[CustomAuthorizeForJson]
		public JsonResult UnmapValues()
		{
			return OperateOnMapping(new[] { "id" }, (profile, mapping) =>
				{
					// The id field may hold several comma-separated ids, for example "4,7" gives
					// [4, 7]. A piece that is not an integer throws, and MaybeRun reports it.
					var ids = Request.Form["id"].Split(',').Select(int.Parse).ToArray();
					mapping = _syncProfileService.RemoveValueMappingFromMapping(profile, mapping, ids);
					return new { mappedValues = ListMappedValues(mapping) };
				});
		}

		[CustomAuthorizeForJson]
		public JsonResult SetDefaultValueMapping()
		{
			return OperateOnMapping(new[] { "id" }, (profile, mapping) =>
				{
					var id = int.Parse(Request.Form["id"]);
					// The list is built from the mapping returned by the service, so it reflects
					// the new default flag.
					return new { mappedValues = ListMappedValues(_syncProfileService.SetDefaultValueMapping(profile, mapping, id)) };
				});
		}

		[CustomAuthorizeForJson]
		public JsonResult GetAvailableFieldValues(CancellationToken cancellationToken)
		{
			// Returns the raw Jira and TFS metadata for the mapping's fields, with no mapped
			// values.
			return OperateOnMapping(null, (profile, mapping) =>
				{
					var meta = TfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile))
					                                    .GetFieldMetadata(mapping, cancellationToken);
					return new { jiraFieldMeta = _jiraService.GetFieldMetadata(profile, mapping), tfsFieldMeta = meta };
				});
		}

		[CustomAuthorizeForJson]
		public JsonResult GetProfileDetails(CancellationToken cancellationToken)
		{
			// Checks every remote resource the stored profile refers to. It throws on the first
			// missing one, or returns all of them resolved for display.
			return OperateOnProfile(null, syncProfile =>
				{
					var profile = new SynchronizationProfile(syncProfile);

					TfsConnector connector;
					try
					{
						connector = ConnectorFactory.CreateTfsConnector(profile);
					}
					catch (Exception ex)
					{
						// Uses the inner exception's message when there is one, since that usually
						// holds the connection cause. For example, an inner "401 Unauthorized"
						// gives "Error while connecting to TFS server: 401 Unauthorized".
						var innerExceptionMessage = ex.InnerException == null ? ex.Message : ex.InnerException.Message;
						throw new TfsConnectionException(
							string.Format("Error while connecting to TFS server: {0}", innerExceptionMessage), ex);
					}
					var tfsProject = connector.GetProjectsSource().GetProjectById(syncProfile.TfsProject);

					var tfsProjectCollectionsfactory = new TfsProjectCollectionSourceFactory();
					var tfsProjectCollectionsSource = tfsProjectCollectionsfactory.CreateProjectCollectionSource(profile.TfsCredentials);
					
					var tfsCollection = tfsProjectCollectionsSource.GetProjectCollection(syncProfile);

					var tfsCustomField = _tfsService.GetCustomField(
							profile,
							profile.TfsCustomFieldNameForIssueKey,
							cancellationToken);

					// The flags are sent as the strings "true" and "false", not as JSON booleans.
					var hostedTfs = syncProfile.HostedTfs ? "true" : "false";
					var useHistory = syncProfile.UseTfsHistory ? "true" : "false";

					// Stays null when no reporter field is configured and is then serialized as
					// null.
					KeyValuePair<string, string>? tfsReporter = null;

					var jiraProject = _jiraService.GetProject(syncProfile, syncProfile.JiraProject);
					var jiraField = _jiraService.GetCustomField(syncProfile, syncProfile.JiraTfsCustomFieldId);

					// All lookups run before these checks. The checks go in a fixed order:
					// collection, project, the TFS custom field (skipped when TFS history is
					// used), the Jira project, then the Jira field. The first missing item decides
					// the error message.
					MaybeThrowNull(tfsCollection, "No such TFS project collection: " + syncProfile.TfsCollection);
					if (tfsProject == null)
						throw new Exception("No such TFS project: " + syncProfile.TfsProject);
					if(!syncProfile.UseTfsHistory)
						MaybeThrowNull(tfsCustomField, string.Format("No such TFS custom field: {0}", syncProfile.TfsJiraCustomFieldName));
					MaybeThrowNull(jiraProject, "No such JIRA project: " + syncProfile.JiraProject);
					MaybeThrowNull(jiraField, "No such JIRA custom field: " + syncProfile.JiraTfsCustomFieldId);
					if (syncProfile.TfsJiraReporter != null)
					{
						tfsReporter = _tfsService.GetCustomField(
								profile,
								syncProfile.TfsJiraReporter,
								cancellationToken);
						MaybeThrowNull(tfsReporter, "No such TFS custom field: " + syncProfile.TfsJiraReporter);
					}

					return new
						{
							success = true,
							profile = new
								{
									tfsCollection,
									tfsProject =
								new KeyValuePair<string, string>(tfsProject.Id, tfsProject.Name),
									hostedTfs,
									useHistory,
									tfsCustomField,
									tfsReporter,
									jiraProject,
									jiraCustomField = jiraField
								}
						};
				});
		}

        /// <summary>
        /// Throws with the given text when the nullable pair has no value.
        /// </summary>
        private static void MaybeThrowNull(KeyValuePair<string, string>? keyValuePair, string text)
        {
            if (!(keyValuePair.HasValue && keyValuePair.HasValue))
                throw new Exception(text);
        }

		/// <summary>
		/// Callback types for the Operate helpers. Whatever object they return becomes the data
		/// property of MaybeRun's response.
		/// </summary>
		private delegate object SyncProfileAction(SyncProfile profile);
		private delegate object FieldMappingAction(SyncProfile profile, FieldMapping fieldMapping);
		private delegate object FieldMappingActionWithCancellationToken(SyncProfile profile, FieldMapping fieldMapping, CancellationToken cancellationToken);

		/// <summary>
		/// guid is always required and comes first in the list, followed by any extra parameters. A
		/// malformed GUID makes new Guid throw inside MaybeRun, and a missing profile raises "No
		/// such profile". Both come back as {success:false}.
		/// </summary>
		private JsonResult OperateOnProfile(IEnumerable<string> requiredParams, SyncProfileAction action)
		{
			var guid = Request.Form["guid"];
			return MaybeRun(requiredParams == null ? new[] { "guid" } : new[] { "guid" }.Concat(requiredParams), () =>
				{
					var profile = _syncProfileService.Get(new Guid(guid));
					if (profile == null)
						throw new ArgumentException("No such profile");
					return action(profile);
				});
		}

		private JsonResult OperateOnMappingWithCancellationToken(
			IEnumerable<string> requiredParams, 
			FieldMappingActionWithCancellationToken action,
			CancellationToken cancellationToken)
		{
			// Adds mappingid ahead of the caller's parameters, so the order checked is guid,
			// mappingid, then the rest. Only the profile's own FieldMappings are searched, so an
			// id from another profile gives "No such mapping".
			return OperateOnProfile(requiredParams == null ? new[] { "mappingid" } : new[] { "mappingid" }.Concat(requiredParams), profile =>
				{
					var mappingId = Request.Form["mappingid"];
					var id = int.Parse(mappingId);
					var mapping = profile.FieldMappings.Where(m => m.Id == id).FirstOrDefault();
					if (mapping == null)
						throw new ArgumentException("No such mapping");
					return action(profile, mapping, cancellationToken);
				});
		}

		private JsonResult OperateOnMapping(IEnumerable<string> requiredParams, FieldMappingAction action)
		{
			// Same lookup as the token-carrying variant, for actions that need no cancellation
			// token.
			return OperateOnProfile(requiredParams == null ? new[] { "mappingid" } : new[] { "mappingid" }.Concat(requiredParams), profile =>
				{
					var mappingId = Request.Form["mappingid"];
					var id = int.Parse(mappingId);
					var mapping = profile.FieldMappings.Where(m => m.Id == id).FirstOrDefault();
					if (mapping == null)
						throw new ArgumentException("No such mapping");
					return action(profile, mapping);
				});
		}

		private delegate object GenericAction();

		/// <summary>
		/// Runs the action only when every required form field is non-empty. The specific Jira
		/// unauthorized and forbidden exceptions are caught before the general one, and each maps
		/// to a fixed message. For example, with ["guid", "mappingid"] and mappingid empty, the
		/// action is skipped and the response is success false, data null, error "\"mappingid\"
		/// parameter is required". The response is always HTTP 200.
		/// </summary>
		private JsonResult MaybeRun(IEnumerable<string> requiredParams, GenericAction action)
		{
			var error = ValidateForm(requiredParams);
			var success = error == null;

			object data = null;
			if (success)
			{
				try
				{
					data = action();
				}
				catch (HttpUnauthorizedException e)
				{
					error = Errors.JiraUnauthorised;
					Log.Error(error, e);
					success = false;
				}
				catch (HttpForbiddenException e)
				{
					error = Errors.JiraForbidden;
					Log.Error(error, e);
					success = false;
				}
				catch (Exception e)
				{
					error = e.Message;
					Log.Error(error, e);
					success = false;
				}
			}
			return
				Json(new
				     	{
				     		success,
				     		data,
				     		error
				     	}, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Returns null when every parameter is present, otherwise a message naming only the first
		/// missing one. Only Request.Form is checked, so a value sent in the query string counts as
		/// missing.
		/// </summary>
		private string ValidateForm(IEnumerable<string> requiredParams)
		{
			return requiredParams
				.Where(param => string.IsNullOrEmpty(Request.Form[param]))
				.Select(param => "\"" + param + "\" parameter is required")
				.FirstOrDefault();
		}
 
		/// <summary>
		/// Succeeds only if an authorized TFS identity can be fetched; the identity itself is
		/// discarded. The collection is left empty.
		/// </summary>
		private void TestTfsConnection(bool hostedTfs, string url, string user, string domain, string password)
		{
			var tfsurl = TfsAuthorizedIdentitySourceFactory.
				CreateTfsAuthorizedIdentitySource(
					new TfsCredentials(hostedTfs, url, user, domain ?? string.Empty, password ?? string.Empty, string.Empty));
			tfsurl.GetAuthorizedTfsIdentity();
		}

		private List<object> ListFieldMappings(SyncProfile profile)
		{
			// Reloads the profile by GUID so the list includes changes the service just saved.
			// Mappings are sorted by Jira field id.
			var syncProfile = _syncProfileService.Get(profile.Guid);

			var fieldMappings = new List<object>();
			foreach (var mapping in syncProfile.FieldMappings.OrderBy(fm => fm.JiraField))
			{
				fieldMappings.Add(new
				                  	{
										jiraDefaultValue = mapping.JiraDefaultValue ?? "",
										tfsDefaultValue = mapping.TfsDefaultValue ?? "",
				                  		jiraField = mapping.JiraField,
				                  		jiraType = mapping.JiraType,
				                  		jiraCfName = mapping.JiraCustomFieldName,
				                  		tfsField = mapping.TfsField,
				                  		id = mapping.Id,
				                  		direction = mapping.MappingDirection,
				                  		valuesMissing = mapping.MappingMode == 2
				                  		                && mapping.ValueMappings.Count == 0
				                  	});
			}
			return fieldMappings;
		}

		/// <summary>
		/// Uses the mapping exactly as given, with no reload, and sorts its value mappings by Jira
		/// value.
		/// </summary>
		private static List<object> ListMappedValues(FieldMapping fieldMapping)
		{
			var mappedValues = new List<object>();
			foreach (var vm in fieldMapping.ValueMappings.OrderBy(vm => vm.JiraValue))
			{
				mappedValues.Add(new
					                 {
					                 	jira = vm.JiraValue,
					                 	tfs = vm.TfsValue,
					                 	id = vm.Id,
										isDefault = vm.IsDefault
					                 });
			}
			return mappedValues;
		}

		/// <summary>
		/// Enum.Parse is case-sensitive, so a type or operator name not defined in the enum throws.
		/// The action then returns {success:false}.
		/// </summary>
		[CustomAuthorizeForJson, ValidateInput(false)]
		public JsonResult AddSynchronizationFilter()
		{
			return OperateOnProfile(null, profile =>
			{
				var filterType = (FilterType) Enum.Parse(typeof (FilterType), Request.Form["filterType"]);
				var filterOperator = (FilterOperator) Enum.Parse(typeof (FilterOperator), Request.Form["filterOperator"]);

				var filter = new SynchronizationFilter()
					{
						Type = filterType,
						FieldId = Request.Form["fieldId"],
						FieldName = Request.Form["fieldName"],
						FieldValue = Request.Form["fieldValue"],
						Operator = filterOperator
					};

				_syncProfileService.AddSynchronizationFilter(profile, filter);

				return Json(new {success = true, guid = profile.Guid}, JsonRequestBehavior.AllowGet);
			});
		}

		/// <summary>
		/// Like AddSynchronizationFilter, but it also needs an integer filterId to identify which
		/// filter to replace.
		/// </summary>
		[CustomAuthorizeForJson, ValidateInput(false)]
		public JsonResult UpdateSynchronizationFilter()
		{
			return OperateOnProfile(null, profile =>
			{
				var filterType = (FilterType)Enum.Parse(typeof(FilterType), Request.Form["filterType"]);
				var filterOperator = (FilterOperator)Enum.Parse(typeof(FilterOperator), Request.Form["filterOperator"]);

				var filter = new SynchronizationFilter()
				{
					Id = int.Parse(Request.Form["filterId"]),
					Type = filterType,
					FieldId = Request.Form["fieldId"],
					FieldName = Request.Form["fieldName"],
					FieldValue = Request.Form["fieldValue"],
					Operator = filterOperator
				};

				_syncProfileService.UpdateSynchronizationFilter(profile, filter);

				return Json(new { success = true, guid = profile.Guid }, JsonRequestBehavior.AllowGet);
			});
		}

		/// <summary>
		/// Sets how filters of one type are combined; both enum names must match the defined
		/// members exactly.
		/// </summary>
		[CustomAuthorizeForJson, ValidateInput(false)]
		public JsonResult UpdateFilterMatching()
		{
			return OperateOnProfile(null, profile =>
			{
				var filterType = (FilterType)Enum.Parse(typeof(FilterType), Request.Form["filterType"]);
				var filterMatching = (FilterMatching)Enum.Parse(typeof(FilterMatching), Request.Form["filterMatching"]);

				_syncProfileService.UpdateSynchronizationFilterMatching(profile, filterMatching, filterType);

				return Json(new { success = true, guid = profile.Guid }, JsonRequestBehavior.AllowGet);
			});
		}

		/// <summary>
		/// Each operator is sent both as its enum name and through GetView, and each filter type as
		/// its enum name. The per-side matching settings are sent the same way.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetSynchronizationFilters()
		{
			return OperateOnProfile(null, profile =>
			{
				var filters = new List<object>();
				foreach (var filter in profile.SynchronizationFilters)
				{
					filters.Add(new
						{
							id = filter.Id,
							fieldId = filter.FieldId,
							fieldName = filter.FieldName,
							value = filter.FieldValue,
							@operator = filter.Operator.ToString(),
							operatorView = filter.Operator.GetView(),
							type = filter.Type.ToString()
						});
				}

				return Json(new
					{
						filters,
						jiraFilterMatching = profile.JiraFilterMatching.ToString(),
						tfsFilterMatching = profile.TfsFilterMatching.ToString()
					}, JsonRequestBehavior.AllowGet);
			});
		}

		/// <summary>
		/// filterId is required and must be an integer, or int.Parse throws and MaybeRun reports
		/// it.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult RemoveSynchronizationFilter()
		{
			return OperateOnProfile(new[] {"filterId"}, profile =>
				{
					_syncProfileService.RemoveSynchronizationFilter(profile, int.Parse(Request.Form["filterId"]));

					return Json(new { success = true, guid = profile.Guid }, JsonRequestBehavior.AllowGet);
				});
		}

		/// <summary>
		/// Clears this profile's cached Jira sprints and returns the profile GUID.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult ClearJiraSprintsCache()
		{
			return OperateOnProfile(null, profile =>
			{
				_jiraSprintsService.InvalidateCache(profile);

				return Json(new { success = true, guid = profile.Guid }, JsonRequestBehavior.AllowGet);
			});
		}

		/// <summary>
		/// Not wrapped in MaybeRun, so the response is the bare settings object without a success
		/// flag.
		/// </summary>
		[CustomAuthorizeForJson]
		public JsonResult GetApplicationSettings()
		{
			return Json(new
				{
					isAnalyticsOn = _applicationSettingsService.IsAnalyticsOn
				}, JsonRequestBehavior.AllowGet);
		}

		[CustomAuthorizeForJson]
		public JsonResult SetApplicationSettings()
		{
			return MaybeRun(new[] {"isAnalyticsOn"}, () =>
				{
					// bool.Parse throws on text other than "true" or "false" in any letter case,
					// and MaybeRun reports it. The response echoes the value read back from the
					// service.
					var isAnalyticsOn = bool.Parse(Request.Form["isAnalyticsOn"]);
					_applicationSettingsService.IsAnalyticsOn = isAnalyticsOn;

					return new
						{
							isAnalyticsOn = _applicationSettingsService.IsAnalyticsOn
						};
				});
		}
	}
}
