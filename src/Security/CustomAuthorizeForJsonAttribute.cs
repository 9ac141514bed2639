/*
 * Uses the same session check as CustomAuthorizeAttribute, but a denied request gets a JSON
 * message body with status 400.
 */
using log4net;
using synchronizer.Context;
using System.Security.Cryptography;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Mvc;

namespace synchronizer.Security
{
    public class CustomAuthorizeForJsonAttribute : CustomAuthorizeAttribute
    {
        protected override void HandleUnauthorizedRequest(AuthorizationContext filterContext)
        {
            var result = new JsonResult();
            const string message = "Unauthorized request - Please login and try again";
            result.Data = new { message };
            // AllowGet lets the JSON be returned for GET requests, which JsonResult otherwise
            // refuses.
            result.JsonRequestBehavior = JsonRequestBehavior.AllowGet;
            filterContext.Result = result;
            filterContext.HttpContext.Response.StatusCode = 400;
        }
    }
}
