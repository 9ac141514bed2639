/*
 * Swaps Web API's default IExceptionHandler for a GlobalExceptionHandler instance, so unhandled
 * exceptions from API controllers go to it.
 */
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using synchronizer.Tfs4jira2.Controllers.Api;

namespace synchronizer.App_Start
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.Services.Replace(typeof(IExceptionHandler), new GlobalExceptionHandler());
        }
    }
}
