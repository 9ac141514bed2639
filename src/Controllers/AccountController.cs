/*
 * Signs users in and out through the configured membership provider, and only users that the
 * provider reports as admins get in. The POST logon asks the provider for validity and the admin
 * flag in one call. It stores that flag in the session and sets the forms authentication cookie.
 * It then sends license statuses and sets a one-request session flag that BaseController turns
 * into a ViewBag value. Logging off removes the session data and expires both the forms cookie and
 * the session cookie in the browser.
 */
using System.Threading;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using synchronizer.Models;
using synchronizer.Security;
using synchronizer.Security.MembershipProviders;
using synchronizer.Services;

namespace synchronizer.Controllers
{
    public class AccountController : BaseController
    {
        /// <summary>
        /// Session key for the one-request flag; BaseController.OnActionExecuting reads and removes
        /// an item under this same literal.
        /// </summary>
        public const string SEND_TRACKING_STATS_FROM_FRONTEND_SESSION_ITEM_NAME = "tfs4jirasync.sendTrackingStatsFromFrontend";

        /// <summary>
        /// Session key holding the admin flag from the last logon attempt; LogOff removes it.
        /// </summary>
        public const string Tfs4JirasyncIsadmin = "tfs4jirasync.isadmin";
        private readonly CustomerTrackingService customerTrackingService;

        public AccountController(IApplicationSettingsService applicationSettingsService, CustomerTrackingService customerTrackingService) : base(applicationSettingsService)
        {
            this.customerTrackingService = customerTrackingService;
        }
        public ActionResult LogOn()
        {
            // The provider's help text goes to the view so the logon page can show it.
            IUserValidator validator = Membership.Provider as IUserValidator;
            // ReSharper disable once PossibleNullReferenceException
            ViewBag.aclFile = validator.GetHelpText();
            return View();
        }

        [HttpPost]
        public ActionResult LogOn(LogOnModel model, string returnUrl, CancellationToken cancellationToken)
        {
            IUserValidator validator = Membership.Provider as IUserValidator;
            // ReSharper disable once PossibleNullReferenceException
            ViewBag.aclFile = validator.GetHelpText();
            // Credentials are only checked when model binding succeeded and the provider
            // implements IUserValidator; otherwise the form is shown again.
            if (ModelState.IsValid && validator != null)
            {
                // One call returns both results: the return value says whether the credentials are
                // valid, and isAdmin comes back through the out parameter.
                bool validateUser = validator.ValidateUserAndCheckIfAdmin(model.UserName, model.Domain, model.Password, out var isAdmin);
                // add session var for custom authorizations
                if (HttpContext.Session != null) HttpContext.Session.Add(Tfs4JirasyncIsadmin, isAdmin);
                // The admin flag is stored before this check, so a failed or non-admin attempt
                // still leaves its value in the session.
                if (validateUser)
                {
                    if (isAdmin)
                    {
                        FormsAuthentication.SetAuthCookie(model.UserName, model.RememberMe);
                        customerTrackingService.SendLicenseStatuses(cancellationToken);
                        // This flag lasts one request, because BaseController removes it when the
                        // next action runs, so only the page reached right after logon sees it.
                        HttpContext.Session.Add(SEND_TRACKING_STATS_FROM_FRONTEND_SESSION_ITEM_NAME, true);

                        // Only a single-slash local path longer than "/" is followed. For example,
                        // "/Tfs/Edit" redirects there, while "/", "//host/x" or "/\host" (which
                        // point at another host) fall through to Tfs/Index.
                        if (Url.IsLocalUrl(returnUrl) && returnUrl.Length > 1 && returnUrl.StartsWith("/")
                            && !returnUrl.StartsWith("//") && !returnUrl.StartsWith("/\\"))
                        {
                            return Redirect(returnUrl);
                        }

                        return RedirectToAction("Index", "Tfs");
                    }

                    // The credentials are valid but the user is not an admin, so the form is shown
                    // again with this message and no cookie.
                    ModelState.AddModelError("", "You are not allowed to log in.");
                    return View(model);
                }

                // Wrong credentials: the method falls through to the shared redisplay below.
                ModelState.AddModelError("", "The user name, domain or password provided is incorrect.");
            }

            // If we got this far, something failed, redisplay form
            return View(model);
        }

        public ActionResult LogOff()
        {
            HttpContext.Session.Remove(Tfs4JirasyncIsadmin);
            FormsAuthentication.SignOut();
            // abandone current session
            Session.Abandon();
            // clear authentication cookie
            var formCookie = new HttpCookie(FormsAuthentication.FormsCookieName, "") { Expires = System.DateTime.Now.AddYears(-1) };
            Response.Cookies.Add(formCookie);
            // clear session cookie
            var sessionCookie = new HttpCookie("ASP.NET_SessionId", "") { Expires = System.DateTime.Now.AddYears(-1) };
            Response.Cookies.Add(sessionCookie);

            FormsAuthentication.RedirectToLoginPage();
            return Redirect("~/");
        }
    }
}
