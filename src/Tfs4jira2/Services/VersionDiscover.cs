/*
 * Reports the Jira and TFS versions for a sync profile. It reuses versions stored on the profile
 * while they are under a day old and otherwise queries each system through its helper, persisting
 * fresh results through VersionSaver. ClearVersionsIfUrlsChanged blanks stored versions when a
 * server URL changes.
 */
using System;
using LanguageExt;
using log4net;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Services.DiscoverVersion;

namespace synchronizer.Tfs4jira2.Services
{
    public class VersionDiscover
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VersionDiscover));

        private const double CACHE_LIFE_TIME_IN_HOURS = 24;
        private readonly TfsVersion tfsVersion;
        private readonly JiraVersion jiraVersion;
        private readonly SyncProfile syncProfile;
        private readonly string jiraUrl;
        private readonly string tfsUrl;
        private readonly bool needsRecache;
        private readonly VersionSaver versionSaver;

        public enum SoftwareName
        {
            Tfs,
            Jira
        }

        public VersionDiscover(SyncProfile profile, VersionSaver saver)
        {
            syncProfile = profile;
            tfsVersion = new TfsVersion(profile);
            jiraVersion = new JiraVersion(profile);
            jiraUrl = profile.JiraUrl;
            tfsUrl = profile.TfsUrl;
            versionSaver = saver;

            // Computed once at construction. A profile last checked 25 hours ago gives 25 > 24 and
            // forces fresh lookups, while exactly 24 hours does not. A long-lived instance never
            // updates this flag.
            needsRecache = (DateTime.UtcNow - profile.LastVersionsCheckTimeUtc).TotalHours > CACHE_LIFE_TIME_IN_HOURS;
        }

        /// <summary>
        /// Serves the stored version while it is non-empty and fresh. Otherwise it queries Jira and
        /// saves the result only on success. A failure is returned as Left, and the stored value
        /// stays unchanged.
        /// </summary>
        public Either<Exception, SoftwareVersion> JiraVersion()
        {
            if (!string.IsNullOrEmpty(syncProfile.JiraVersion) && !needsRecache)
            {
                return new SoftwareVersion(syncProfile.JiraVersion);
            }
            var extractVersion = jiraVersion.Version();
            extractVersion.IfRight(extractedVersion =>
            {
                versionSaver.SaveJiraVersion(extractedVersion.Version);
            });
            return extractVersion;
        }

        public SoftwareVersion Tfs4JiraVersion()
        {
            // Joins BuildInfo's version and build number with a space, without caching or any
            // remote call.
            return new SoftwareVersion(BuildInfo.Version + " " + BuildInfo.BuildNumber);
        }

        public Either<Exception, SoftwareVersion> TfsVersion()
        {
            if (!string.IsNullOrEmpty(syncProfile.TfsVersion) && !needsRecache)
            {
                return new SoftwareVersion(syncProfile.TfsVersion);
            }
            var extractVersion = tfsVersion.Version();
            extractVersion.IfRight(extractedVersion =>
            {
                versionSaver.SaveTfsVersion(extractedVersion.Version);
            });
            return extractVersion;
        }

        /// <summary>
        /// Compares the URLs captured at construction with the updated profile. For each changed
        /// system it saves an empty version, which the getters' IsNullOrEmpty check treats as
        /// missing, forcing a new query.
        /// </summary>
        public void  ClearVersionsIfUrlsChanged(SyncProfile updatedProfile)
        {
            if (!string.Equals(jiraUrl, updatedProfile.JiraUrl))
            {
                versionSaver.SaveJiraVersion("");
            }
            if (!string.Equals(tfsUrl, updatedProfile.TfsUrl))
            {
                versionSaver.SaveTfsVersion("");
            }
        }
    }

    public struct SoftwareVersion
    {
        public const string CloudVersion = "CLOUD";
        public const string UnknownVersion = "UNKNOWN";
        public readonly string Version;

        public SoftwareVersion(string version)
        {
            Version = version;
        }
    }
}
