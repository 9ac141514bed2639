/*
 * Sends anonymous usage pings as HTTP GET requests to a fixed tracking endpoint, tagged with the
 * installation's analytics client GUID. SendLicenseStatuses starts a background task that walks
 * enabled profiles that have a Jira URL. It looks up the license once per distinct URL and sends
 * the status with a SHA-256 hash of the normalised URL in place of the URL itself. When there are
 * no such profiles, or no license could be fetched and sent, a single ping carrying only the
 * profile count goes out instead. Failures while fetching licenses or sending are swallowed.
 */
using log4net;
using synchronizer.Domain.Entity;
using synchronizer.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace synchronizer.Services
{
    public class CustomerTrackingService
    {
        public const string TRACKING_ENDPOINT_URL_FOR_BACKEND = "https://tfs4jira-maintenance.example/backend_hi.json"; // endpoint which only listens for synchronizer server side data
        public const string TRACKING_ENDPOINT_URL_FOR_FRONTEND = "https://tfs4jira-maintenance.example/hi.gif";

        private readonly ISyncProfileService syncProfileService;
        private readonly ILicenseService licenseService;
        private readonly string trackingEndpointUrl;

        public CustomerTrackingService(IApplicationSettingsService applicationSettingsService, ISyncProfileService syncProfileService, ILicenseService licenseService)
        {
            this.syncProfileService = syncProfileService;
            this.licenseService = licenseService;
            // Built once here; reading AnalyticsClientGuid may create and save the GUID setting if
            // none exists yet.
            this.trackingEndpointUrl = $"{TRACKING_ENDPOINT_URL_FOR_BACKEND}?eventSource=synchronizer_backend&synchronizerId={applicationSettingsService.AnalyticsClientGuid}";
        }

        /// <summary>
        /// Send License status data for all profiles 
        /// </summary>
        public void SendLicenseStatuses(CancellationToken cancellationToken)
        {
            // Returns at once without waiting; the work runs on the thread pool, and the token
            // only reaches the profile query.
            Task.Run(() => CollectAndSendLicenseStatuses(cancellationToken));
        }

        /// <summary>
        /// The hashed url is used to count performance numbers without a direct reference to jiraUrl
        /// </summary>
        public string HashJiraUrl(SHA256 sha256Hash, string jiraUrl)
        {
            string preparedJiraUrl = PrepareJiraUrl(jiraUrl);

            if (string.IsNullOrEmpty(preparedJiraUrl))
            {
                // A null or blank URL yields an empty string rather than the hash of an empty
                // input.
                return "";
            }

            byte[] hash = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(preparedJiraUrl));
            StringBuilder sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data
            // and format each one as a hexadecimal string.
            foreach (byte b in hash)
            {
                // Two lowercase hex digits per byte, so a 32-byte SHA-256 digest becomes a
                // 64-character string.
                sBuilder.Append(b.ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        private void CollectAndSendLicenseStatuses(CancellationToken cancellationToken)
        {
            List<string> alreadyProcessedJiraUrls = new List<string>();

            var syncProfiles = syncProfileService.GetAll(cancellationToken)
                .Where(profile => !string.IsNullOrEmpty(profile.JiraUrl))
                .Where(profile => profile.State == SyncProfileState.Enabled)
                .ToList();

            if (!syncProfiles.Any())
            {
                SendAnalyticsOnlyAboutSynchronizer(0);
                return;
            }

            bool oneLicenseProcessed = false;

            foreach (var profile in syncProfiles)
            {
                // Deduplication compares the raw JiraUrl strings, so URLs that differ only in case
                // or a trailing slash are each tried.
                if (alreadyProcessedJiraUrls.Contains(profile.JiraUrl))
                {
                    continue;
                }

                alreadyProcessedJiraUrls.Add(profile.JiraUrl);

                try
                {
                    var license = licenseService.GetLicense(profile);
                    // SendLicenseStatus has no guard of its own, so a failed request also lands in
                    // the catch below and leaves oneLicenseProcessed unchanged.
                    SendLicenseStatus(profile.JiraUrl, license.GetLicenseStatus());

                    oneLicenseProcessed = true;
                }
                catch (Exception)
                {
                    // noop
                }
            }

            if (!oneLicenseProcessed)
            {
                // The count includes duplicate URLs: for profiles on A, A and B whose two lookups
                // both fail, the ping sends profilesNumber=3.
                SendAnalyticsOnlyAboutSynchronizer(syncProfiles.Count);
            }
        }

        private void SendAnalyticsOnlyAboutSynchronizer(int profilesNumber)
        {
            try
            {
                JsonService.GetString($"{trackingEndpointUrl}&profilesNumber={profilesNumber}", "", "");
            }
            catch (Exception)
            {
                // noop
            }
        }

        private void SendLicenseStatus(string jiraUrl, string licenseStatus)
        {
            // using is a mechanism to release resources (after the block is over)
            using (SHA256 sha256Hash = SHA256.Create())
            {
                string hashedJiraUrl = HashJiraUrl(sha256Hash, jiraUrl);

                JsonService.GetString($"{trackingEndpointUrl}&hashedJiraUrl={hashedJiraUrl}&licenseStatus={licenseStatus}", "", "");
            }
        }

        private string PrepareJiraUrl(string jiraUrl)
        {
            // removes http(s):// and :8080/jira etc.
            return jiraUrl?
                .Trim()
                .ToLower()
                .RegexReplace("^http(s)?:\\/\\/", "")
                .RegexReplace("\\/*$", "") ?? "";
        }
    }
}
