/*
 * Runs health checks on sync profiles and returns the grouped results as JSON. It also renders the
 * mappings-links page. GET checks a stored profile with its saved TFS credentials. POST starts
 * from the stored profile, or from an empty one when no guid is posted, and overlays the posted
 * Jira fields and TFS credentials, so unsaved form edits can be checked. An unknown guid gives a
 * 404 with an HttpErrors JSON body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using System.Web.Mvc;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Security;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Models;
using synchronizer.Tfs4jira2.Services;
using log4net;
using Unity;

namespace synchronizer.Controllers
{
    public class ProfilesController : BaseController
    {
        /// <summary>
        /// Unity sets these properties after construction, so they are still null inside the
        /// constructor.
        /// </summary>
        [Dependency]
        public ISyncProfileService SyncProfileService { get; set; }
        [Dependency]
	    public ProfileHealth ProfileHealth { get; set; }

        public ProfilesController(IApplicationSettingsService applicationSettingsService) : base(applicationSettingsService)
        {
        }

        [HttpGet]
        [CustomAuthorize]
        public JsonResult HealthCheck(String guid)
        {
            // new Guid throws on a malformed guid before any lookup happens.
            SyncProfile syncProfile = SyncProfileService.Get(new Guid(guid));
            if (syncProfile == null)
            {
                // Without this, IIS may replace the JSON 404 body with its own error page.
                Response.TrySkipIisCustomErrors = true;
                Response.StatusCode = (int) HttpStatusCode.NotFound;
                return Json(new HttpErrors<string>($"Profile not found : {guid}"), JsonRequestBehavior.AllowGet);
            }
            SynchronizationProfile profile = new SynchronizationProfile(syncProfile);
            TfsCredentials tfsCredentials = profile.TfsCredentials;

            List<HealthCheckResultGroup> resultGroups = ProfileHealth.Check(profile, tfsCredentials );

            // MVC refuses JSON results on GET unless AllowGet is given.
            return Json(resultGroups, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [CustomAuthorize]
        [ActionName("HealthCheck")]
        public JsonResult HealthCheckPost(String guid)
        {
            SynchronizationProfile profile;
            // With no guid, every value comes from the form, with a blank SyncProfile supplying
            // defaults.
            if (guid != null)
            {
                SyncProfile syncProfile = SyncProfileService.Get(new Guid(guid));
                if (syncProfile == null)
                {
                    Response.TrySkipIisCustomErrors = true;
                    Response.StatusCode = (int) HttpStatusCode.NotFound;
                    return Json(new HttpErrors<string>($"Profile not found : {guid}"), JsonRequestBehavior.AllowGet);
                }
                profile = new SynchronizationProfile(syncProfile);
            }
            else
            {
                profile = new SynchronizationProfile(new SyncProfile());
            }
            // Profile fields are overridden first. The credential builder then falls back to this
            // overridden profile for any TFS field the form does not send.
            OverrideProfileValues(profile);
            TfsCredentials tfsCredentials = CreateOverwrittenTfsCredentials(profile);

            List<HealthCheckResultGroup> resultGroups = ProfileHealth.Check(profile, tfsCredentials );

            return Json(resultGroups);
        }

        /// <summary>
        /// The guid is passed to the view through ViewData without any lookup or check.
        /// </summary>
        [HttpGet]
        [ActionName("MappingsLinks")]
        public ActionResult MappingsLinks(String guid)
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            ViewData["Guid"] = guid;

            return View("MappingsLinks");
        }
        
        /// <summary>
        /// Only Jira fields present in the form replace profile values; absent keys keep the stored
        /// ones. The password is read from the unvalidated collection so that request validation
        /// does not reject characters such as "&lt;".
        /// </summary>
        void OverrideProfileValues(SynchronizationProfile synchronizationProfile)
        {
            var formValues = Request.Form;
            var unvalidatedFormValues = Request.Unvalidated.Form;

            if(formValues["JiraUrl"] != null)
                synchronizationProfile.JiraUrl = formValues["JiraUrl"];
            if(formValues["JiraUser"] != null)
                synchronizationProfile.JiraUser = formValues["JiraUser"];
            if(unvalidatedFormValues["JiraPassword"] != null)
                synchronizationProfile.JiraPassword = unvalidatedFormValues["JiraPassword"];
            if(formValues["JiraProject"] != null)
                synchronizationProfile.JiraProject = formValues["JiraProject"];
        }

        /// <summary>
        /// Each TFS credential comes from the form when posted and from the profile otherwise.
        /// TfsIsCloud goes through bool.Parse, so "true" or "False" work and any other text throws
        /// FormatException.
        /// </summary>
        TfsCredentials CreateOverwrittenTfsCredentials(SynchronizationProfile synchronizationProfile)
        {
            var formValues = Request.Form;
            var unvalidatedFormValues = Request.Unvalidated.Form;

            TfsCredentials tfsCredentials = new TfsCredentials(
                formValues["TfsIsCloud"] == null ? synchronizationProfile.TfsIsCloud : bool.Parse(formValues["TfsIsCloud"]),
                formValues["TfsUrl"] ?? synchronizationProfile.TfsUrl,
                formValues["TfsUser"] ?? synchronizationProfile.TfsUser,
                formValues["TfsDomain"] ?? synchronizationProfile.TfsDomain,
                unvalidatedFormValues["TfsPassword"] ?? synchronizationProfile.TfsPassword,
                formValues["TfsCollection"] ?? synchronizationProfile.TfsCollection);
            
            return tfsCredentials;
        }
    }
}
