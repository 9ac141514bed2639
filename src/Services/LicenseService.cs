/*
 * Caches JIRA license checks per profile Guid and decides when to ask JIRA again. A license
 * fetched under three minutes ago is returned as is. Between three and ten minutes a refetch is
 * attempted and replaces the cached one only if valid, while failures are logged and the old
 * license is kept. With no entry, or one ten minutes old or more, the fetch always runs, its
 * exceptions reach the caller, and its result is stored whether valid or not. JiraService must be
 * set before use, and the dictionary has no locking.
 */
using log4net;
using System;
using System.Collections.Generic;
using synchronizer.Domain.Entity;
using synchronizer.Models;

namespace synchronizer.Services
{
    public class LicenseService : ILicenseService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LicenseService));
        public IJiraService JiraService { get; set; }

        IDictionary<Guid, License> licenses = new Dictionary<Guid, License>();

        public License GetLicense(SyncProfile profile)
        {
            License license = licenses.ContainsKey(profile.Guid) ? licenses[profile.Guid] : null;

            if (license != null)
            {
                var timeSinceLastLicenseCheckUpdateInMinutes = (DateTime.Now - license.LastFetchTime).TotalMinutes;
                // For example, a license fetched five minutes ago takes the second branch.
                if (timeSinceLastLicenseCheckUpdateInMinutes < (3))
                {
                    return license;
                }
                else if (timeSinceLastLicenseCheckUpdateInMinutes < (10))
                {
                    try
                    {
                        var fetchedLicense = FetchLicense(profile);
                        if (fetchedLicense.IsLicenseValid)
                        {
                            license = fetchedLicense;
                            licenses[profile.Guid] = license;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.WarnFormat("Could not fetch license, using cached license, The error was: {0}", ex.Message);
                    }
                    return license;
                }
            }

            // Reached with no cached license or one at least ten minutes old.
            license = FetchLicense(profile);

            licenses[profile.Guid] = license;

            return license;
        }

        private License FetchLicense(SyncProfile syncProfile)
        {
            // The on-demand check passes only the URL; the other check also sends the profile's
            // credentials.
            var license = syncProfile.OnDemandJira
                ? JiraService.CheckLicenseForOnDemandJira(syncProfile.JiraUrl)
                : JiraService.CheckLicenseForBtfJira(syncProfile.JiraUrl, syncProfile.JiraUser, syncProfile.JiraPassword);
            // An error message is logged as a warning, but the license is still returned and
            // cached by the caller.
            if (!string.IsNullOrEmpty(license.ErrorMessage))
            {
                Log.Warn(license.ErrorMessage);
            }

            return license;
        }


    }
}
