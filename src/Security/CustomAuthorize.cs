/*
 * Decides access from a boolean flag kept in the session and exposes the result to views as
 * ViewBag.isAuthorized.
 */
using log4net;
using synchronizer.Context;
using System.Security.Principal;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;

namespace synchronizer.Security
{
    public class CustomAuthorize
    {
        static readonly ILog log = LogManager.GetLogger(typeof(CustomAuthorize));

        public static void SetViewBag(dynamic viewBag, HttpContextBase httpContext)
        {
            viewBag.isAuthorized = HasAccess(httpContext);
        }

        public static bool HasAccess(HttpContextBase httpContext)
        {
            object isAdmin = httpContext.Session["tfs4jirasync.isadmin"];
            // A missing flag means no access; a value that is not a bool throws
            // InvalidCastException on unboxing.
            return (bool)(isAdmin == null ? false : isAdmin);
        }
    }
}
