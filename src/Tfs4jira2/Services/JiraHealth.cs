/*
 * Runs health checks on a profile's Jira settings and probes a Jira URL for its deployment type.
 * Check runs the connection check and then the user check, and stops after the first group that
 * has failed. The connection check sends one GET request to the serverInfo REST endpoint, with
 * redirects disabled and a five-second timeout. It then judges the status code and whether the
 * JSON body carries a version. GetJiraDeploymentType sends the same request but returns either an
 * error or a lowercase type string instead of result groups. The user check reads the account from
 * the "myself" endpoint and checks its username and timezone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using LanguageExt;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Helpers;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Models;

namespace synchronizer.Tfs4jira2.Services
{
    public class JiraHealth
    {
        /// <summary>
        /// Used as the timeout for the serverInfo request only; the request in CheckUser goes
        /// through JsonService and does not use it.
        /// </summary>
        private const int ConnectionsTimeoutInMiliseconds = 5000;
        /// <summary>
        /// Appended to the Jira root URL. A redirect target that ends in this path is cut back to
        /// the root before it is shown to the user.
        /// </summary>
        private const string ServerInfoRestPoint = "/rest/api/2/serverInfo";
        private const string NOT_JIRA_SERVER_ERROR_MESSAGE = "It looks that the URL doesn't lead to Jira server. Make sure you set URL to Jira root path";
        private static readonly ILog Log = LogManager.GetLogger(typeof (JiraHealth));
        
        public List<HealthCheckResultGroup> Check(SynchronizationProfile synchronizationProfile)
        {
            var resultGroups = new List<HealthCheckResultGroup>();

            var checkUriGroup = CheckConnection(synchronizationProfile);
            resultGroups.Add(checkUriGroup);

            // The second HasFailed test returns the same list as falling through would. The result
            // is therefore the connection group alone when it failed, and both groups otherwise.
            if (resultGroups.Last().HasFailed())
            {
                return resultGroups;
            }

            var checkUserGroup = CheckUser(synchronizationProfile);
            resultGroups.Add(checkUserGroup);

            if (resultGroups.Last().HasFailed())
            {
                return resultGroups;
            }

            return resultGroups;
        }

        public virtual HealthCheckResultGroup CheckConnection(SynchronizationProfile synchronizationProfile)
        {
            var resultGroup = new HealthCheckResultGroup("Jira connection");

            var url = synchronizationProfile.JiraUrl;

            // An empty URL yields a titled group with no entries, so the connection is not probed
            // at all.
            if (string.IsNullOrEmpty(url))
            {
                return resultGroup;
            }

            // The three steps each add their entries and stop at the first failed step, so the
            // body is parsed only after the connection and status checks pass.
            var connectionResultGroup = MakeConnectionAndGetResponse(url, out var webResponse);
            resultGroup.AddRange(connectionResultGroup);
            if (connectionResultGroup.HasFailed())
            {
                return resultGroup;
            }

            // The cast holds because a successful connection step always comes from
            // HttpWebRequest.GetResponse, or from an HttpWebResponse recovered from the exception.
            var responseResultGroup = CheckResponseStatusCode((HttpWebResponse) webResponse);
            resultGroup.AddRange(responseResultGroup);
            if (responseResultGroup.HasFailed())
            {
                return resultGroup;
            }

            var jiraVersionResultGroup = CheckJiraVersion(webResponse);
            resultGroup.AddRange(jiraVersionResultGroup);

            return resultGroup;
        }

        /// <summary>
        /// Returns the lowercased deploymentType field, or "server" when the body has only a
        /// version. Otherwise it returns a DeploymentTypeError whose code depends on which step
        /// failed.
        /// </summary>
        public virtual Either<DeploymentTypeError, string> GetJiraDeploymentType(string jiraUrl)
        {
            jiraUrl = jiraUrl.TrimEndingSlash();

            try
            {
                var httpWebRequest = PrepareSeverInfoRequest(jiraUrl);

                // Unlike the connection check, an HTTP error status here throws WebException from
                // GetResponse and is reported as NotReachableUrl.
                var responseBody = GetResponseBodyAsJson(httpWebRequest.GetResponse());

                // A non-empty deploymentType wins, so "Cloud" comes back as "cloud". A body that
                // is not a JSON object makes responseBody null and ends in the WrongServer error.
                var deploymentType = responseBody?["deploymentType"]?.Value<string>();
                if (!string.IsNullOrEmpty(deploymentType))
                {
                    Log.Debug($"Checking Jira URL succeeded with deploymentType: {deploymentType}");
                    return deploymentType.ToLower();
                }

                var version = responseBody?["version"]?.Value<string>();
                if (!string.IsNullOrEmpty(version))
                {
                    Log.Debug($"Checking Jira URL succeeded with version: {version}");
                    return "server";
                }

                Log.Warn("Could not get deployment-type from server response while checking Jira URL");
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.WrongServer, NOT_JIRA_SERVER_ERROR_MESSAGE);
            }
            catch (UriFormatException e)
            {
                Log.Warn("Could not recognize Url while checking Jira URL", e);
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.InvalidUri, $"Url '{jiraUrl}' is incorrect. Error details: {e.Message}");
            }
            catch (WebException webException)
            {
                Log.Warn("Could not reach server while checking Jira URL", webException);
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.NotReachableUrl, $"Jira server could not be reached. Error details: {webException.Message}");
            }
            catch (JsonReaderException webException)
            {
                Log.Warn("Could not parse server response while checking Jira URL", webException);
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.WrongServer, NOT_JIRA_SERVER_ERROR_MESSAGE);
            }
            catch (Exception e)
            {
                Log.Warn("Unexpected error occured while checking Jira URL", e);
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.UnexpectedError, $"Unknown error occured when reaching '{jiraUrl}'. Error details: {e.Message}");
            }
        }

        private static HttpWebRequest PrepareSeverInfoRequest(string jiraUrl)
        {
            var httpWebRequest = WebRequest.CreateHttp(jiraUrl + ServerInfoRestPoint);
            httpWebRequest.Timeout = ConnectionsTimeoutInMiliseconds;
            // With redirects off, a 301 is returned as the response itself, so
            // CheckResponseStatusCode can report the target instead of silently following it.
            httpWebRequest.AllowAutoRedirect = false;

            return httpWebRequest;
        }

        /// <summary>
        /// webResponse is null exactly when the returned group holds the error entry. Bad URIs,
        /// timeouts and name-resolution failures all end up there, while HTTP error statuses still
        /// come back as responses.
        /// </summary>
        private static HealthCheckResultGroup MakeConnectionAndGetResponse(string url, out WebResponse webResponse)
        {
            var hcResultGroup = new HealthCheckResultGroup("");
            try
            {
                var httpWebRequest = PrepareSeverInfoRequest(url);
                webResponse = GetResponseWhateverItIs(httpWebRequest);
            }
            catch (Exception e)
            {
                hcResultGroup.Add(new HealthCheckResult("Server connection", HealthCheckResult.HealtCheckStatus.Error,
                    $"Connection test results with error: {e.Message} "));
                webResponse = null;
            }

            return hcResultGroup;
        }

        /// <summary>
        /// A WebException that carries an HttpWebResponse, such as a 404 or 500, is turned into a
        /// normal return so the caller can judge the status. Failures without any response are
        /// rethrown.
        /// </summary>
        private static WebResponse GetResponseWhateverItIs(HttpWebRequest httpWebRequest)
        {
            try
            {
                return httpWebRequest.GetResponse();
            }
            catch (WebException webException)
            {
                if (webException.Response is HttpWebResponse)
                {
                    return webException.Response;
                }

                throw;
            }
        }

        /// <summary>
        /// Only 200 counts as Ok. A 301 names its Location target. Any other code, such as 302 or
        /// 404, is reported with its number and description, for example "404 (Not Found)".
        /// </summary>
        private static HealthCheckResultGroup CheckResponseStatusCode(HttpWebResponse webResponse)
        {
            var hcResultGroup = new HealthCheckResultGroup("");
            var responseCode = webResponse.StatusCode;
            var responseStatusDescription = webResponse.StatusDescription;

            switch (responseCode)
            {
                case HttpStatusCode.OK:
                    hcResultGroup.Add(new HealthCheckResult("Server response", HealthCheckResult.HealtCheckStatus.Ok, ""));
                    break;
                case HttpStatusCode.MovedPermanently:
                    var redirectionUrl = GetRedirectUrlWithoutEndingSuffix(webResponse, ServerInfoRestPoint);
                    hcResultGroup.Add(new HealthCheckResult("Server response", HealthCheckResult.HealtCheckStatus.Error, $"Connection redirected to {redirectionUrl} Please use direct URL to your Jira"));
                    break;
                default:
                    hcResultGroup.Add(new HealthCheckResult("Server response", HealthCheckResult.HealtCheckStatus.Error,
                        $"Connection test results with HTTP status code {(int)responseCode} ({responseStatusDescription}). Make sure the URL leads to your Jira root path"));
                    break;
            }

            return hcResultGroup;
        }

        private static string GetRedirectUrlWithoutEndingSuffix(WebResponse webResponse, string suffixToTrim)
        {
            var redirectionUrl = webResponse.Headers["Location"];
            if (redirectionUrl.EndsWith(suffixToTrim))
            {
                // Cuts exactly the 22-character suffix. A 40-character Location ending in
                // "/rest/api/2/serverInfo" keeps its first 18 characters.
                redirectionUrl = redirectionUrl.Remove(redirectionUrl.Length - suffixToTrim.Length);
            }

            return redirectionUrl;
        }

        /// <summary>
        /// An unparseable body is logged and then treated like a body without a version, so both
        /// give the same "not Jira's root URL" error.
        /// </summary>
        private static HealthCheckResultGroup CheckJiraVersion(WebResponse webResponse)
        {
            var hcResultGroup = new HealthCheckResultGroup("");
            JObject responseJson;
            try
            {
                responseJson = GetResponseBodyAsJson(webResponse);
            }
            catch (JsonReaderException e)
            {
                Log.Warn("Could not parse server response while checking Jira version", e);
                responseJson = null;
            }
            var jiraVersion = responseJson?["version"]?.Value<string>();

            if (!string.IsNullOrEmpty(jiraVersion))
            {
                hcResultGroup.Add(new HealthCheckResult("Jira version", HealthCheckResult.HealtCheckStatus.Ok, $"Your Jira version is {jiraVersion}"));
            }
            else
            {
                hcResultGroup.Add(new HealthCheckResult("Jira version", HealthCheckResult.HealtCheckStatus.Error, "Server responded but this is not Jira's root URL! Make sure you've set URL to Jira root path"));
            }

            return hcResultGroup;
        }

        private static JObject GetResponseBodyAsJson(WebResponse webResponse)
        {
            var json = GetResponseBodyAsString(webResponse);
            // The "as" cast turns a JSON array or scalar into null instead of throwing; only
            // malformed text raises JsonReaderException.
            return JsonConvert.DeserializeObject(json) as JObject;
        }

        private static string GetResponseBodyAsString(WebResponse webResponse)
        {
            var responseStream = webResponse.GetResponseStream();
            if (responseStream == null)
            {
                // A response without a stream becomes an empty string, which the JSON step then
                // handles.
                return "";
            }

            // Closing the stream hands the connection back; Mono keeps it until then, even after
            // the body is read, and allows only two connections per host.
            using (var streamReader = new StreamReader(responseStream))
            {
                return streamReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Skipped, with an empty group, when the URL or the username is empty. Any exception from
        /// the request or from either field check becomes the single generic credentials error.
        /// </summary>
        public virtual HealthCheckResultGroup CheckUser(SynchronizationProfile synchronizationProfile)
        {
            var hcResultGroup = new HealthCheckResultGroup("Jira user account");

            var url = synchronizationProfile.JiraUrl;
            var username = synchronizationProfile.JiraUser;
            var password = synchronizationProfile.JiraPassword;

            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(username))
            {
                return hcResultGroup;
            }

            try
            {
                var userJson = JsonService.GetJson(url + "/rest/api/2/myself", username, password);

                // The username comparison runs only for non-cloud profiles; the timezone check
                // runs for both.
                if (!synchronizationProfile.JiraIsCloud)
                {
                    hcResultGroup.Add(CheckJiraUsername(userJson, username));
                }

                hcResultGroup.Add(CheckJiraUserTimezone(userJson));
            }
            catch (Exception)
            {
                hcResultGroup.Add(new HealthCheckResult("User profile", HealthCheckResult.HealtCheckStatus.Error,
                    "Could not get user details from Jira. Make sure you set proper credentials"));
            }

            return hcResultGroup;
        }

        private static HealthCheckResult CheckJiraUsername(JContainer userJson, string profileUsername)
        {
            // The comparison is exact and case-sensitive. A missing name field makes it unequal,
            // and the message then quotes an empty name.
            var username = userJson["name"]?.Value<string>();
            if (!profileUsername.Equals(username))
            {
                return new HealthCheckResult("Username", HealthCheckResult.HealtCheckStatus.Error, $"Username you set not equals Username from Jira. You should use \"{username}\".");
            }

            return new HealthCheckResult("Username", HealthCheckResult.HealtCheckStatus.Ok, "");
        }

        private static HealthCheckResult CheckJiraUserTimezone(JContainer userJson)
        {
            var userTimezone = userJson["timeZone"]?.Value<string>();
            // Only zones starting with "Etc/GMT" pass. For example, "Etc/GMT+2" is Ok, while
            // "Europe/Berlin" gives a warning rather than an error.
            if (!userTimezone.StartsWith("Etc/GMT"))
            {
                return new HealthCheckResult("User timezone", HealthCheckResult.HealtCheckStatus.Warn,
                    $"To avoid possible problems with summer/winter time change, Jira user timezone should be set to GMT Offset, not country/city timezone. You can correct it in Jira in user profile");
            }

            return new HealthCheckResult("User timezone", HealthCheckResult.HealtCheckStatus.Ok, "");
        }
    }
}
