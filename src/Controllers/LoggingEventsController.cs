/*
 * Shows the logging events page to users who pass CustomAuthorize, filling the ViewBag through
 * CustomAuthorize.SetViewBag before rendering Index.
 */
using System.Web.Mvc;
using synchronizer.Security;
using synchronizer.Services;

namespace synchronizer.Controllers
{
    public class LoggingEventsController : BaseController
    {
        public LoggingEventsController(IApplicationSettingsService applicationSettingsService) : base(applicationSettingsService)
        {
        }

        [CustomAuthorize]
        public ActionResult Index()
        {
            CustomAuthorize.SetViewBag(ViewBag, HttpContext);
            return View("Index");
        }
    }
}
