/*
 * Reports the Jira server version as an Either. Cloud profiles get a fixed "CLOUD" value with no
 * request; other profiles query the serverInfo REST endpoint, read its version field and tag Data
 * Center nodes. Failures come back as the Left exception instead of being thrown.
 */
using System;
using System.IO;
using System.Net;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    public class JiraVersion
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraVersion));
        private const string SERVER_INFO_REST_POINT = "/rest/api/2/serverInfo";
        private const string DATA_CENTER_VERSION_SUFIX = " (DataCenter)";

        private readonly SyncProfile syncProfile;

        public JiraVersion(SyncProfile profile)
        {
            syncProfile = profile;
        }

        /// <summary>
        /// LanguageExt converts both a SoftwareVersion and an Exception implicitly to the Either,
        /// so each return selects Right or Left.
        /// </summary>
        public LanguageExt.Either<Exception, SoftwareVersion> Version()
        {
            if (syncProfile.OnDemandJira)
            {
                return new SoftwareVersion("CLOUD");               
            }

            try
            {
                var httpWebResponse = GetHttpResponseFromUrl(syncProfile.JiraUrl);
                return new SoftwareVersion(GetVersionFromWebResponse(httpWebResponse));
            }
            catch (Exception ex)
            {
                Log.Debug("Error occured when getting JIRA version.", ex);
                return ex;
            }
        }

        public string GetVersionFromWebResponse(WebResponse webResponse)
        {
            var responseDictionary = GetResponseBodyAsJson(webResponse);

            // Any non-empty X-ANODEID header marks a Data Center node, and " (DataCenter)" is
            // appended to the version string.
            bool isDataCenter = !string.IsNullOrEmpty(webResponse.Headers["X-ANODEID"]);

            // An empty body, JSON that is not an object, or a missing or empty version field all
            // end here. The null-conditional chain yields null or empty, and the exception below
            // is thrown.
            var version = responseDictionary?["version"]?.Value<string>();
            if (string.IsNullOrEmpty(version))
            {
                throw new Exception($"Could not read Jira version from server response ({webResponse.ResponseUri})");
            }
            return isDataCenter ? version + DATA_CENTER_VERSION_SUFIX : version;
        }

        private WebResponse GetHttpResponseFromUrl(string jiraUrl)
        {
            var request = WebRequest.CreateHttp(jiraUrl + SERVER_INFO_REST_POINT);
            return request.GetResponse();
        }

        private JObject GetResponseBodyAsJson(WebResponse webResponse)
        {
            var jsonResult = GetResponseBodyAsString(webResponse);
            var responseDictionary = JsonConvert.DeserializeObject(jsonResult) as JObject;

            return responseDictionary;
        }

        private string GetResponseBodyAsString(WebResponse webResponse)
        {
            var responseStream = webResponse.GetResponseStream();

            if (responseStream == null)
            {
                return "";
            }

            using (var reader = new StreamReader(responseStream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
