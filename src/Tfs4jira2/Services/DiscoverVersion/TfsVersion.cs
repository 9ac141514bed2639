/*
 * Works out the major version of an on-premises TFS server by scraping HTML, and returns "CLOUD"
 * for hosted profiles without any request. It first reads the authenticated About page and looks
 * for "Version N."; only if that fails does it request the server root anonymously and search the
 * error page. Both requests use a 5-second timeout and do not follow redirects. Network failures
 * become empty text, so they surface as a Left exception from the regex step rather than as thrown
 * ones.
 */
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using log4net;
using synchronizer.Domain.Entity;
using LanguageExt;

namespace synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    public class TfsVersion
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsVersion));

        private readonly SyncProfile synchronizationProfile;
        private const int CONNECTIONS_TIMEOUT_IN_MILISECONDS = 5000;
        private readonly SoftwareVersion unknownSoftwareVersion = new SoftwareVersion("UNKNOWN");
        
        public TfsVersion(SyncProfile synchronizationProfile)
        {
            this.synchronizationProfile = synchronizationProfile;
        }

        public LanguageExt.Either<Exception, SoftwareVersion> Version()
        {
            if (synchronizationProfile.HostedTfs)
                return new SoftwareVersion("CLOUD");                

            string aboutUsContent = GetContentOfAboutPage();
            var extractVersionFromAboutUsPageResult = ExtractVersionFromAboutUsPage(aboutUsContent);

            if (extractVersionFromAboutUsPageResult.IsRight)
                return extractVersionFromAboutUsPageResult;

            string errorContent = GetErrorPageContent();
            return ExtractVersionFromErrorPage(errorContent);
        }

        public LanguageExt.Either<Exception, SoftwareVersion> ExtractVersionFromAboutUsPage(string aboutUsContent)
        {
            // Example: text containing "Version 42.0" yields major version "42". The digit group
            // may match nothing, as in "Version .", which then fails parsing.
            Match match = Regex.Match(aboutUsContent, @"Version ([0-9]*)\.+");
            return ExtractVersionUsingRegex(match);
        }

        public LanguageExt.Either<Exception, SoftwareVersion> ExtractVersionFromErrorPage(string textContainingFilePath)
        {
            Match match = Regex.Match(textContainingFilePath, @"Microsoft Team Foundation Server ([0-9]*)\.+");
            return ExtractVersionUsingRegex(match);
        }

        /// <summary>
        /// Group 1 holds the digits. An empty or out-of-range digit run fails TryParse and returns
        /// the same Left as a missing match.
        /// </summary>
        private static LanguageExt.Either<Exception, SoftwareVersion> ExtractVersionUsingRegex(Match match)
        {
            if (!match.Success || match.Groups.Count != 2)
                return new Exception("TFS version could not be extracted (from error page)");

            if (!Int32.TryParse(match.Groups[1].Value, out int tfsMajorVersion))
                return new Exception("TFS version could not be extracted (from error page)");

            return new SoftwareVersion(tfsMajorVersion.ToString());
        }

        /// <summary>
        /// Requests TfsUrl without credentials and reads the body of the error response carried by
        /// the WebException. A successful response, a WebException without a response, or any other
        /// exception leaves the text empty.
        /// </summary>
        private string GetErrorPageContent()
        {
            string errorContent = "";

            HttpWebRequest httpRequest = WebRequest.CreateHttp(synchronizationProfile.TfsUrl);
            httpRequest.Timeout = CONNECTIONS_TIMEOUT_IN_MILISECONDS;
            httpRequest.AllowAutoRedirect = false;
            try
            {
                httpRequest.GetResponse().Close();
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                    using (WebResponse response = ex.Response)
                        errorContent = new StreamReader(response.GetResponseStream())
                            .ReadToEnd();
            }
            catch (Exception)
            {
                return errorContent;
            }

            return errorContent;
        }

        private string GetContentOfAboutPage()
        {
            var uri = new Uri(synchronizationProfile.TfsUrl + "/_home/About");
            HttpWebRequest httpRequest = WebRequest.CreateHttp(uri);
            httpRequest.Timeout = CONNECTIONS_TIMEOUT_IN_MILISECONDS;

            SetUpBasicAuthCredentials(uri, httpRequest);

            httpRequest.AllowAutoRedirect = false;

            try
            {
                using (WebResponse response = httpRequest.GetResponse())
                    if (response.GetResponseStream() != null)
                        return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (Exception)
            {
                return "";
            }
            return "";
        }

        /// <summary>
        /// The credential is registered for Basic authentication only on this exact URI, and
        /// PreAuthenticate is set on the request.
        /// </summary>
        private void SetUpBasicAuthCredentials(Uri uri, HttpWebRequest httpWebRequest)
        {
            var networkCredential = new NetworkCredential(
                    synchronizationProfile.TfsUser,
                    synchronizationProfile.TfsPassword);

            var myCache = new CredentialCache {{uri, "Basic", networkCredential}};

            httpWebRequest.PreAuthenticate = true;
            httpWebRequest.Credentials = myCache;
        }
    }
}
