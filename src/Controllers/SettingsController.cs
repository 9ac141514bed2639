/*
 * Serves the settings page, rendering the Index view for requests that pass CustomAuthorize, and
 * passes the settings service to the base controller.
 */
using System.Web.Mvc;
using synchronizer.Security;
using synchronizer.Services;

namespace synchronizer.Controllers
{
    public class SettingsController : BaseController
    {
        public SettingsController(IApplicationSettingsService applicationSettingsService) : base(applicationSettingsService)
        {
        }

        [CustomAuthorize]
        public ActionResult Index()
        {
            // Runs before View so anything it puts in ViewBag is present when the Index view
            // renders.
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            return View("Index");
        }
    }
}
