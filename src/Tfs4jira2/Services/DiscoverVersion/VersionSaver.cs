/*
 * Stores the Jira or TFS version string discovered for a synchronization profile, together with
 * the UTC time of the check. Each save opens a new context from DbContextProvider and looks up the
 * stored profile by the Guid of the profile given to the constructor. It writes only when a row
 * with that Guid exists.
 */
using System;
using System.Linq;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;

namespace synchronizer.Tfs4jira2.Services.DiscoverVersion
{
    public class VersionSaver
    {
        private readonly SyncProfile syncProfile;

        public VersionSaver(SyncProfile profile)
        {
            syncProfile = profile;
        }

        public virtual void SaveJiraVersion(string version)
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                // If no stored profile has this Guid, nothing is written and the caller is not
                // told.
                var profile = dbContext.Profiles.FirstOrDefault(p => p.Guid == syncProfile.Guid);
                if (profile != null)
                {
                    profile.JiraVersion = version;
                    // Both save methods set this same timestamp, so it records whichever version
                    // was saved last.
                    profile.LastVersionsCheckTimeUtc = DateTime.UtcNow;
                    dbContext.SaveChanges();
                }
            }
        }

        public virtual void SaveTfsVersion(string version)
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                var profile = dbContext.Profiles.FirstOrDefault(p => p.Guid == syncProfile.Guid);
                if (profile != null)
                {
                    profile.TfsVersion = version;
                    profile.LastVersionsCheckTimeUtc = DateTime.UtcNow;
                    dbContext.SaveChanges();
                }
            }
        }
    }
}
