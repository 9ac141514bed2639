/*
 * MVC authorization filter that admits a request only when CustomAuthorize.HasAccess finds the
 * session flag true.
 */
using log4net;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;

namespace synchronizer.Security
{
    public class CustomAuthorizeAttribute : AuthorizeAttribute
    {
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            return CustomAuthorize.HasAccess(httpContext);
        }
    }
}
