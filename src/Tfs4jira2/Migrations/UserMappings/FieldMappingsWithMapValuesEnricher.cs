/*
 * Rewrites stored user values in one pass. Enrich loads the profile's field mappings with their
 * value mappings, keeps those for Jira user fields in mapping-values mode, and passes each Jira
 * default and each Jira value through ToAccountId. It then saves all changes with a single
 * SaveChanges. Any value that cannot be resolved comes back unchanged, so one lookup failure never
 * stops the run.
 */
using System;
using System.Data.Entity;
using System.Linq;
using LanguageExt;
using log4net;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Services;

namespace synchronizer.Tfs4jira2.Migrations.UserMappings
{
    /// <summary>
    /// On Jira Cloud users are known by account id: the Jira values of user field mappings still
    /// mapping values (usernames, in value mappings and as Jira default) are replaced by the
    /// account ids of those users. Special values and users Jira does not know are kept.
    /// </summary>
    public class FieldMappingsWithMapValuesEnricher
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FieldMappingsWithMapValuesEnricher));
        /// <summary>
        /// These markers are stored in the same column as usernames but name no user, so they are
        /// never looked up.
        /// </summary>
        private static readonly string[] SpecialValues = { "-empty-", "-error-", "-skip-" };

        private readonly SyncProfile syncProfile;
        private readonly JiraUsersProvider jiraUsersProvider;

        public FieldMappingsWithMapValuesEnricher(SyncProfile syncProfile, JiraUsersProvider jiraUsersProvider)
        {
            this.syncProfile = syncProfile;
            this.jiraUsersProvider = jiraUsersProvider;
        }

        public void Enrich()
        {
            // Without a provider nothing is read or written, and the profile keeps its usernames.
            if (jiraUsersProvider == null)
            {
                Log.Warn($"No Jira users provider, user values of {syncProfile} are left as they are");
                return;
            }
            var synchronizationProfile = new SynchronizationProfile(syncProfile);
            using (var dbContext = DbContextProvider.GetContext())
            {
                // The user-field and mode checks run in memory, after the first ToList has loaded
                // every field mapping of the profile with its value mappings.
                var fieldMappings = dbContext.Profiles
                    .Where(profile => profile.Guid == syncProfile.Guid)
                    .SelectMany(profile => profile.FieldMappings)
                    .Include(fieldMapping => fieldMapping.ValueMappings)
                    .ToList()
                    .Where(fieldMapping => fieldMapping.IsJiraFieldUserField && fieldMapping.IsUsingMappingValuesMode)
                    .ToList();

                foreach (var fieldMapping in fieldMappings)
                {
                    fieldMapping.JiraDefaultValue = ToAccountId(synchronizationProfile, fieldMapping.JiraDefaultValue);
                    foreach (var valueMapping in fieldMapping.ValueMappings)
                    {
                        valueMapping.JiraValue = ToAccountId(synchronizationProfile, valueMapping.JiraValue);
                    }
                }
                // One save covers all rewritten values; if no value changed, nothing is written.
                dbContext.SaveChanges();
            }
        }

        private string ToAccountId(SynchronizationProfile synchronizationProfile, string username)
        {
            // Null, empty and special values are returned as they are.
            if (string.IsNullOrEmpty(username) || SpecialValues.Contains(username))
            {
                return username;
            }
            try
            {
                // The lookup result is an option: a user that is not found, or one with no account
                // id, yields None, and IfNone returns the original username. For example, "jdoe"
                // with account id "abc" becomes "abc", while an unknown "jdoe" stays "jdoe".
                return jiraUsersProvider.GetUserForProfileByUsername(synchronizationProfile, username)
                    .Bind(jiraUser => jiraUser.AccountId)
                    .IfNone(username);
            }
            catch (Exception e)
            {
                Log.Warn($"Could not find Jira user {username}: {e.Message}");
                Log.Debug(e.Message, e);
                return username;
            }
        }
    }
}
