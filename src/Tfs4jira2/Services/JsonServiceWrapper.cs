/*
 * Forwards each call unchanged to the matching static JsonService method. Because these are
 * virtual instance methods, a subclass can override them, which the static calls themselves do not
 * allow.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Services
{
    /// <summary>
    /// Holds no state, so one instance can serve any number of URLs and callers.
    /// </summary>
    public class JsonServiceWrapper
    {
        public virtual JToken GetJson(string url, string user, string password)
        {
            return JsonService.GetJson(url, user, password);
        }

        public virtual JToken PostJson(string url, string user, string password, object json, HttpStatusCode expectedCode)
        {
            return JsonService.PostJson(url, user, password, json, expectedCode);
        }

        public virtual JToken PutJson(string url, string user, string password, object json, HttpStatusCode expectedCode)
        {
            return JsonService.PutJson(url, user, password, json, expectedCode);
        }

        public virtual JToken DeleteJson(string url, string user, string password, object json, HttpStatusCode expectedCode)
        {
            return JsonService.DeleteJson(url, user, password, json, expectedCode);
        }
    }
}
