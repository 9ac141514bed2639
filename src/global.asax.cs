/*
 * Starts the web application. It builds the Unity container, wraps it in one resolver shared by
 * Web API and MVC, registers filters and routes for both, logs the version, and then calls the
 * scheduler service's configured(). When forms authentication is on, it turns redirects on AJAX
 * requests into 401 responses. Certificate validation is replaced process-wide only when the
 * allowAnyCertificate setting is true.
 */
using System;
using System.Configuration;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Http;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;
using log4net;
using log4net.Config;
using synchronizer.App_Start;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Unity;
using synchronizer.Unity;

namespace synchronizer
{
    public class MvcApplication : HttpApplication
    {
        public static void RegisterGlobalFilters(GlobalFilterCollection filters)
        {
            // HandleErrorAttribute applies to every MVC action, so unhandled action exceptions go
            // through its error view handling.
            filters.Add(new HandleErrorAttribute());
        }

        private static void RegisterMvcConfiguration(RouteCollection routes, UnityDependencyResolver unityDependencyResolver)
        {
            RegisterGlobalFilters(GlobalFilters.Filters);
            AreaRegistration.RegisterAllAreas();

            routes.IgnoreRoute("{resource}.axd/{*pathInfo}");

            // A specific four-segment URL mapped to the MappingsLinks action; the three-segment
            // routes below cannot match it.
            routes.MapRoute(
                "Profiles/mappings/links",
                "Profiles/{guid}/mappings/links",
                new { controller = "Profiles", action = "MappingsLinks" }
            );

            // Must precede Default: "Profiles/abc/Edit" would otherwise match Default with action
            // "abc" and id "Edit" instead of guid "abc" and action "Edit".
            routes.MapRoute(
                "Profiles",
                "Profiles/{guid}/{action}",
                new { controller = "Profiles" }
            );

            // Catch-all route: a bare root URL goes to the Tfs controller's Index action.
            routes.MapRoute(
                "Default",
                "{controller}/{action}/{id}",
                new { controller = "Tfs", action = "Index", id = UrlParameter.Optional }
            );

            // From here on, MVC service lookups, including DependencyResolver.Current in the
            // controller factory, go to the Unity container.
            DependencyResolver.SetResolver(unityDependencyResolver);
        }

        private static void RegisterApiConfiguration(UnityDependencyResolver unityDependencyResolver)
        {
            GlobalConfiguration.Configure(configuration =>
            {
                WebApiConfig.Register(configuration);
                // Attribute routes are mapped before the convention route, so they get the first
                // chance to match.
                configuration.MapHttpAttributeRoutes();

                configuration.Routes.MapHttpRoute(
                    "DefaultApi",
                    "api/{controller}/{action}/{id}",
                    new { id = RouteParameter.Optional }
                );

                configuration.DependencyResolver = unityDependencyResolver;
            });
        }

        private void InstallSelfSignedSslValidator()
        {
            ServicePointManager.ServerCertificateValidationCallback = delegate (
                object sender,
                X509Certificate cert,
                X509Chain chain,
                SslPolicyErrors errors
            )
            {
                return true;
            };
        }

        protected void Application_Start()
        {
            var allowAnyCertificate = ConfigurationManager.AppSettings.Get("allowAnyCertificate");
            // Only the value "true", in any letter case, takes this branch; a missing or different
            // value leaves certificate validation unchanged.
            if (!string.IsNullOrEmpty(allowAnyCertificate) && allowAnyCertificate.ToLowerInvariant().Equals("true"))
            {
                InstallSelfSignedSslValidator();
            }

            UnityContainerManager managerUnity = new UnityContainerManager();

            UnityDependencyResolver unityDependencyResolver =
                new UnityDependencyResolver(managerUnity.GetContainer());

            // Both frameworks get the same resolver object, and therefore the same container and
            // the same single instances.
            RegisterApiConfiguration(unityDependencyResolver);
            RegisterMvcConfiguration(RouteTable.Routes, unityDependencyResolver);

            var logger = LogManager.GetLogger("Synchronizer Application");
            logger.InfoFormat("Starting Synchronizer version: {0} ({1})", BuildInfo.Version, BuildInfo.BuildNumber);

            // Called last, after both frameworks are configured and the start has been logged.
            unityDependencyResolver.GetService<ISchedulerService>().configured();
        }

        protected void Application_EndRequest()
        {
            var context = new HttpContextWrapper(Context);

            // If we're an ajax request, and doing a 302, then we actually need to do a 401 (to force signin)
            if (FormsAuthentication.IsEnabled && context.Response.StatusCode == 302 && context.Request.IsAjaxRequest())
            {
                // Clear empties the buffered content and headers, so the 401 is sent without the
                // redirect's body or Location header.
                context.Response.Clear();
                context.Response.StatusCode = 401;
            }
        }
    }
}
