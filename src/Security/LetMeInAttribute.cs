/*
 * Authorization filter whose check always passes, so every request is admitted.
 */
using System.Web;
using System.Web.Mvc;

namespace synchronizer.Security
{
    public class LetMeInAttribute : AuthorizeAttribute
    {
        protected override bool AuthorizeCore(HttpContextBase httpContext)
        {
            return true;
        }
    }
}
