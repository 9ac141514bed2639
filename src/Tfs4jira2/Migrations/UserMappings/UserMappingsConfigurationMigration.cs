using System;
using System.Data.Entity;
using System.Linq;
using log4net;
using synchronizer.Domain;
using synchronizer.Tfs4jira2.Repositories;
using synchronizer.Tfs4jira2.Services;

namespace synchronizer.Tfs4jira2.Migrations.UserMappings
{
    /// <summary>
    /// Gives every sync profile without a user mappings configuration one, built from the user
    /// value mappings of its field mappings. Runs at each start; profiles that have a
    /// configuration are skipped, so it is repeatable.
    /// </summary>
    public class UserMappingsConfigurationMigration
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UserMappingsConfigurationMigration));

        private readonly SynchronizerDbContext context;
        private readonly JiraUsersProvider jiraUsersProvider;

        public UserMappingsConfigurationMigration(SynchronizerDbContext context, JiraUsersProvider jiraUsersProvider)
        {
            this.context = context;
            this.jiraUsersProvider = jiraUsersProvider;
        }

        /// <summary>
        /// A profile that fails (e.g. its TFS cannot be reached) is logged and left for the next
        /// start; the others are still migrated.
        /// </summary>
        public void Migrate()
        {
            var profilesToMigrate = context.Profiles
                .AsNoTracking()
                .Where(profile => profile.UserMappingsConfigurationId == null)
                .Include(profile => profile.FieldMappings.Select(fieldMapping => fieldMapping.ValueMappings))
                .ToList();
            if (!profilesToMigrate.Any())
            {
                return;
            }

            var configurationRepository = new UserMappingsConfigurationRepository();
            var migration = new ValueMappingsToUserMappingsConfiguration(
                configurationRepository, new UserMappingRepository(), jiraUsersProvider);
            foreach (var profile in profilesToMigrate)
            {
                try
                {
                    // Without user fields there is nothing to convert: the profile just gets an
                    // empty configuration, without asking TFS about its fields.
                    if (profile.FieldMappings.Any(fieldMapping => fieldMapping.IsJiraFieldUserField))
                    {
                        migration.Migrate(profile);
                    }
                    else
                    {
                        configurationRepository.CreateNewConfigurationForSyncProfile(profile.Guid);
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Could not migrate user mappings of {profile}: {e.Message}", e);
                }
            }
        }
    }
}
