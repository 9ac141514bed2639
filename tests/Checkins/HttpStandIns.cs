/*
 * Gives controller actions an HTTP context outside a web host, built around one posted form
 * collection. Form, Params, the string indexer and Unvalidated.Form all read that same collection,
 * while the query string is always empty and User stays null until a test sets it. The response
 * keeps only a status code and the IIS custom-errors flag. Server.MapPath joins a virtual path
 * onto the site root passed to the constructor. Session and Items are new per context, so nothing
 * carries over between actions run on separate contexts.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Security.Principal;
using System.Web;

namespace synchronizer.Tests
{
    /// <summary>The HTTP context a controller action reads in the tests: the posted form (also unvalidated and as the parameters), an empty query string, session and items, no user, the response status and MapPath.</summary>
    internal class Context : HttpContextBase
    {
        private readonly HttpRequestBase request;
        private readonly HttpResponseBase response = new StatusResponse();
        private readonly HttpServerUtilityBase server;

        public Context(NameValueCollection form, string siteRoot = null)
        {
            request = new FormRequest(form);
            server = new SiteServer(siteRoot);
        }

        public override HttpRequestBase Request => request;

        public override HttpResponseBase Response => response;

        public override HttpServerUtilityBase Server => server;

        public override IPrincipal User { get; set; }

        public override IDictionary Items { get; } = new Hashtable();

        public override HttpSessionStateBase Session { get; } = new EmptySession();

        private class EmptySession : HttpSessionStateBase
        {
            /// <summary>
            /// Every key reads as null and writes are dropped, so code that caches in session sees
            /// a miss on each call.
            /// </summary>
            public override object this[string name] { get => null; set { } }
        }

        private class FormRequest : HttpRequestBase
        {
            private readonly NameValueCollection form;

            public FormRequest(NameValueCollection form)
            {
                this.form = form;
            }

            public override NameValueCollection Form => form;

            public override NameValueCollection Params => form;

            public override NameValueCollection QueryString { get; } = new NameValueCollection();

            public override string this[string key] => form[key];

            /// <summary>
            /// Each call wraps the same form, so validated and unvalidated reads always agree.
            /// </summary>
            public override UnvalidatedRequestValuesBase Unvalidated => new UnvalidatedForm(form);
        }

        private class UnvalidatedForm : UnvalidatedRequestValuesBase
        {
            private readonly NameValueCollection form;

            public UnvalidatedForm(NameValueCollection form)
            {
                this.form = form;
            }

            public override NameValueCollection Form => form;
        }

        private class StatusResponse : HttpResponseBase
        {
            /// <summary>
            /// Starts at 200 so an action that never sets a status reads as a success.
            /// </summary>
            public override int StatusCode { get; set; } = 200;

            public override bool TrySkipIisCustomErrors { get; set; }
        }

        private class SiteServer : HttpServerUtilityBase
        {
            private readonly string siteRoot;

            public SiteServer(string siteRoot)
            {
                this.siteRoot = siteRoot;
            }

            /// <summary>
            /// Strips every leading '~' and '/' before combining, so "~/App_Data/a.db" becomes
            /// "App_Data/a.db" under the site root; callers of MapPath need a site root given to
            /// the constructor.
            /// </summary>
            public override string MapPath(string path) => System.IO.Path.Combine(siteRoot, path.TrimStart('~', '/'));
        }
    }
}
