/*
 * Runs health checks on a profile's TFS/VSTS settings and probes a TFS URL for its deployment
 * type. Both use one HEAD request with redirects off and a five-second timeout. A response counts
 * as TFS when it carries a non-empty X-TFS-ProcessId header, and as an on-premises server when
 * WWW-Authenticate offers NTLM. Check runs the connection check and then the credential check, and
 * stops after the first failed group. The credential check logs in through the TFS connector
 * factories and then counts projects across all collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using LanguageExt;
using log4net;
using synchronizer.Connectors.Tfs;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Domain;
using synchronizer.Models.Tfs;
using synchronizer.Tfs4jira2.Models;

namespace synchronizer.Tfs4jira2.Services
{
    public class TfsHealth
    {
        private const int ConnectionsTimeoutInMiliseconds = 5000;
        private const string NOT_TFS_SERVER_ERROR_MESSAGE = "It looks that the URL doesn't lead to TFS/VSTS server. Make sure you set URL to TFS/VSTS root path";
        private static readonly ILog Log = LogManager.GetLogger(typeof (TfsHealth));

        public List<HealthCheckResultGroup> Check(SynchronizationProfile synchronizationProfile, TfsCredentials tfsCredentials)
        {
            var resultGroups = new List<HealthCheckResultGroup>();

            var checkUriGroup = CheckConnection(synchronizationProfile);
            resultGroups.Add(checkUriGroup);

            if (resultGroups.Last().HasFailed())
            {
                return resultGroups;
            }

            var checkUserGroup = CheckUserCredentials(tfsCredentials);
            resultGroups.Add(checkUserGroup);

            if (resultGroups.Last().HasFailed())
            {
                return resultGroups;
            }

            return resultGroups;
        }

        /// <summary>
        /// HTTP error statuses come back as responses here rather than exceptions. A 401 carrying
        /// the TFS header and offering NTLM is therefore classified as "server"; only transport
        /// failures reach the WebException branch.
        /// </summary>
        public Either<DeploymentTypeError, string> GetTfsDeploymentType(string tfsUrl)
        {
            try
            {
                var httpWebResponse = (HttpWebResponse) GetResponseWhateverItIs(PrepareHttpWebRequest(tfsUrl));
                if (!IsTfsServer(httpWebResponse))
                {
                    Log.Warn("Could not find representative http header in server response while checking TFS URL.");
                    return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.WrongServer, NOT_TFS_SERVER_ERROR_MESSAGE);
                }

                // If WWW-Authenticate is absent or lacks NTLM, the URL is classified as "cloud".
                return IsNtlmAuthenticationAvailable(httpWebResponse) ? "server" : "cloud";
            }
            catch (UriFormatException e)
            {
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.InvalidUri, $"Url '{tfsUrl}' is incorrect. Error details: {e.Message}");
            }
            catch (WebException e)
            {
                Log.Warn("Could not reach server while checking TFS URL", e);
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.NotReachableUrl, $"TFS/VSTS server could not be reached. Error details: {e.Message}");
            }
            catch (Exception e)
            {
                Log.Warn("Unexpected error occured while checking TFS URL", e);
                return new DeploymentTypeError(DeploymentTypeError.ErrorCodes.UnexpectedError, $"Unknown error occured when reaching '{tfsUrl}'. Error details: {e.Message}");
            }
        }

        /// <summary>
        /// Besides recognising a TFS server, it compares NTLM availability with the profile's
        /// TfsIsCloud flag. Missing NTLM on a non-cloud profile is an Error, while NTLM offered on
        /// a cloud profile is only a Warn.
        /// </summary>
        private HealthCheckResultGroup CheckConnection(SynchronizationProfile synchronizationProfile)
        {
            var hcResultGroup = new HealthCheckResultGroup("TFS connection");

            var url = synchronizationProfile.TfsUrl;

            if (string.IsNullOrEmpty(url))
            {
                return hcResultGroup;
            }

            try
            {
                // The cast holds for the same reason as in the Jira check: the response comes from
                // an HttpWebRequest or from a WebException's HttpWebResponse.
                var httpWebResponse = (HttpWebResponse) GetResponseWhateverItIs(PrepareHttpWebRequest(url));

                if (!IsTfsServer(httpWebResponse))
                {
                    hcResultGroup.Add(new HealthCheckResult("Server response", HealthCheckResult.HealtCheckStatus.Error,
                        NOT_TFS_SERVER_ERROR_MESSAGE));
                    return hcResultGroup;
                }

                hcResultGroup.Add(new HealthCheckResult("Server response", HealthCheckResult.HealtCheckStatus.Ok, ""));

                if (!IsNtlmAuthenticationAvailable(httpWebResponse) && !synchronizationProfile.TfsIsCloud)
                {
                    hcResultGroup.Add(new HealthCheckResult("Authentication", HealthCheckResult.HealtCheckStatus.Error,
                        "NTLM authentication method is not available for that URL. If you're trying connect to Microsoft hosted instance (eg. *.visualstudio.com) please check the visualstudio.com checkbox"));
                    return hcResultGroup;
                }

                if (IsNtlmAuthenticationAvailable(httpWebResponse) && synchronizationProfile.TfsIsCloud)
                {
                    hcResultGroup.Add(new HealthCheckResult("Authentication", HealthCheckResult.HealtCheckStatus.Warn,
                        "NTLM authentication method is available for that URL. If you're trying connect to on-premises TFS instance you should uncheck the visualstudio.com checkbox"));
                    return hcResultGroup;
                }
            }
            catch (Exception e)
            {
                hcResultGroup.Add(new HealthCheckResult("Server response", HealthCheckResult.HealtCheckStatus.Error,
                    $"Connection test results with error: {e.Message} "));
            }

            return hcResultGroup;
        }

        private HttpWebRequest PrepareHttpWebRequest(string url)
        {
            var httpWebRequest = WebRequest.CreateHttp(url);
            // HEAD fetches only headers, which is all the checks read. With redirects off, the
            // headers of the first response are judged rather than those of a redirect target.
            httpWebRequest.Method = "HEAD";
            httpWebRequest.Timeout = ConnectionsTimeoutInMiliseconds;
            httpWebRequest.AllowAutoRedirect = false;
            return httpWebRequest;
        }

        /// <summary>
        /// Returns the HttpWebResponse carried by a WebException, so statuses like 401 still yield
        /// headers. Exceptions without a response are rethrown.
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

        public static bool IsTfsServer(HttpWebResponse webResponse)
        {
            // Only the header's presence matters; its value is not read.
            return !string.IsNullOrEmpty(webResponse.Headers["X-TFS-ProcessId"]);
        }

        public static bool IsNtlmAuthenticationAvailable(HttpWebResponse webResponse)
        {
            if (string.IsNullOrEmpty(webResponse.Headers["WWW-Authenticate"]))
            {
                return false;
            }

            // Entries are split on commas with no trimming and compared exactly. "NTLM,Negotiate"
            // matches, but in "Negotiate, NTLM" the entry " NTLM" does not.
            return webResponse.Headers["WWW-Authenticate"].Split(',').Contains("NTLM");
        }

        /// <summary>
        /// Skipped, with an empty group, when the credentials URL is empty. The project listing
        /// runs only after a successful login.
        /// </summary>
        private HealthCheckResultGroup CheckUserCredentials(TfsCredentials tfsCredentials)
        {
            var hcResultGroup = new HealthCheckResultGroup("TFS user credentials");
            if (string.IsNullOrEmpty(tfsCredentials.Url))
            {
                return hcResultGroup;
            }

            TfsUserIdentity tfsUserIdentity ;
            try
            {
                var tfsAuthorizedIdentitySource = TfsAuthorizedIdentitySourceFactory.CreateTfsAuthorizedIdentitySource(tfsCredentials);
                tfsUserIdentity = tfsAuthorizedIdentitySource.GetAuthorizedTfsIdentity();

                // Shows UniqueName, or Email when UniqueName is empty.
                var username = string.IsNullOrEmpty(tfsUserIdentity.UniqueName) ? tfsUserIdentity.Email : tfsUserIdentity.UniqueName; 
                var displayName = tfsUserIdentity.DisplayName;

                hcResultGroup.Add(new HealthCheckResult("Login test", HealthCheckResult.HealtCheckStatus.Ok,
                    $"You're logged in as {displayName} ({username})"));
            }
            catch (Exception e)
            {
                var errorDesription = e.Message;
                // The hint about Alternate Credentials is appended only when the inner exception
                // is an unauthorized one; other errors keep just their message.
                if (e.InnerException is System.UnauthorizedAccessException ||
                    e.InnerException is Microsoft.VisualStudio.Services.Common.VssUnauthorizedException)
                {
                    errorDesription += "\nIf you're trying connect to Microsoft hosted instance (eg. *.visualstudio.com) make sure you're using Alternate Credentials and the visualstudio.com checkbox is checked";
                }

                hcResultGroup.Add(new HealthCheckResult("Login test", HealthCheckResult.HealtCheckStatus.Error, errorDesription));
                return hcResultGroup;
            }
            
            // The project listing is reached only after a successful login. An exception it
            // throws is reported as an error entry.
            HealthCheckResult projectsListCheckResult;
            try
            {
                projectsListCheckResult = CheckTfsProjectsList(tfsCredentials);
            }
            catch (Exception e)
            {
                projectsListCheckResult = new HealthCheckResult("Get projects list", HealthCheckResult.HealtCheckStatus.Error, e.Message);
            }
                
            hcResultGroup.Add(projectsListCheckResult);

            return hcResultGroup;
        }

        /// <summary>
        /// Builds credentials per collection, using the collection key, and counts that
        /// collection's projects. For example, collections with 3, 0 and 2 projects give "Found 5
        /// project(s) in 2 collection(s)", and a total of zero is an Error. Exceptions propagate to
        /// the caller.
        /// </summary>
        private HealthCheckResult CheckTfsProjectsList(TfsCredentials tfsCredentials)
        {
            var tfsProjectCollections = new TfsProjectCollectionSourceFactory().CreateProjectCollectionSource(tfsCredentials).GetTfsCollections();

            var collectionsWithProjectsCount = 0;
            var projectsInCollections = 0;
            foreach (var tfsProjectCollection in tfsProjectCollections)
            {

                var projectCollectionId = tfsProjectCollection.Key;
                // Select does not change the count; only the number of projects is used.
                var projects = TfsProjectsSourceFactory.CreateProjectsSource(
                    new TfsCredentials(tfsCredentials.IsHostedTfs, tfsCredentials.Url, tfsCredentials.User,
                        tfsCredentials.Domain, tfsCredentials.Password, projectCollectionId)).GetProjects().Select(project => new KeyValuePair<string, string>(project.Id, project.Name)).Count();
                if (projects > 0)
                {
                    collectionsWithProjectsCount++;
                    projectsInCollections += projects;
                }
            }

            return projectsInCollections == 0
                ? new HealthCheckResult("Get projects list", HealthCheckResult.HealtCheckStatus.Error,
                    "Projects list is empty. Make sure you have permissions to access at least one project")
                : new HealthCheckResult("Get projects list", HealthCheckResult.HealtCheckStatus.Ok,
                    $"Found {projectsInCollections} project(s) in {collectionsWithProjectsCount} collection(s)");
        }
    }
}
