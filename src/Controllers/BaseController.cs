/*
 * Base for the site's controllers. It keeps the settings service, exposes it to views and defaults
 * isDebugMode to false. Before each action it turns the one-request session flag set at logon into
 * ViewBag.SendTrackingStatsFromFrontend.
 */
using System.Web.Mvc;
using synchronizer.Services;

namespace synchronizer.Controllers
{
    public class BaseController : Controller
    {
        protected readonly IApplicationSettingsService applicationSettingsService;

        public BaseController(IApplicationSettingsService applicationSettingsService)
        {
            this.applicationSettingsService = applicationSettingsService;
            ViewBag.isDebugMode = false;
            ViewBag.ApplicationSettingsService = applicationSettingsService;
        }

        protected override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            base.OnActionExecuting(filterContext);
            // The key must match
            // AccountController.SEND_TRACKING_STATS_FROM_FRONTEND_SESSION_ITEM_NAME; the ViewBag
            // value is true whenever the item exists, whatever it holds.
            ViewBag.SendTrackingStatsFromFrontend = HttpContext.Session["tfs4jirasync.sendTrackingStatsFromFrontend"] != null;
            // Removing the item right after reading it makes the flag true for exactly one action.
            HttpContext.Session.Remove("tfs4jirasync.sendTrackingStatsFromFrontend");
        }
    }
}
