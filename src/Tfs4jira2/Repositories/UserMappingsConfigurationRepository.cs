/*
 * Manages user-mappings configurations in the database, each public call opening its own context.
 * Saving picks update or insert by whether the id is zero, copying values onto a tracked entity in
 * both cases. A configuration can also be created for a sync profile by seeding the profile's URLs
 * and name with "-error-" default user values and linking it back to the profile. Fetching or
 * updating a missing id throws, while deleting one returns false.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core;
using System.Linq;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;

namespace synchronizer.Tfs4jira2.Repositories
{
    public class UserMappingsConfigurationRepository
    {
        public IList<UserMappingsConfiguration> GetAll()
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                return dbContext.UserMappingsConfigurations.ToList();
            }
        }

        public UserMappingsConfiguration GetById( int userMappingsConfigurationId )
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                // `Find` returns an entity already tracked by the context before querying the
                // database.
                var userMappingsConfiguration = dbContext.UserMappingsConfigurations.Find(userMappingsConfigurationId);
                if (userMappingsConfiguration == null)
                {
                    throw new ObjectNotFoundException($"Could not find UserMappingConfiguration with id {userMappingsConfigurationId}."
                    );
                }
                return userMappingsConfiguration;
            }
        }

        public virtual UserMappingsConfiguration Save( UserMappingsConfiguration userMappingsConfiguration )
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                if (userMappingsConfiguration.Id != 0)
                {
                    return UpdateExistingConfiguration(userMappingsConfiguration, dbContext);
                }
                else
                {
                    return CreateNewConfiguration(userMappingsConfiguration, dbContext);
                }
            }
        }

        public UserMappingsConfiguration CreateNewConfigurationForSyncProfile( Guid syncProfileGuid )
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                var syncProfile = dbContext.Profiles.Find(syncProfileGuid);
                if (syncProfile == null)
                    throw new ObjectNotFoundException($"Could not find SyncProfile with Guid={syncProfileGuid}");

                // Both default user fields start as "-error-"; the URLs and name come from the
                // profile.
                var userMappingConfiguration = new UserMappingsConfiguration
                {
                    JiraUrl = syncProfile.JiraUrl,
                    TfsUrl = syncProfile.TfsUrl,
                    Name = syncProfile.Name,
                    DefaultJiraUsername = "-error-",
                    DefaultTfsUserDisplayName = "-error-"
                };
                
                // `CreateNewConfiguration` saves once so the new row gets its id; the link to the
                // profile is written by the following `SaveChanges`.
                syncProfile.UserMappingsConfiguration = CreateNewConfiguration(userMappingConfiguration, dbContext);

                dbContext.SaveChanges();

                // Returns the tracked configuration now linked to the profile.
                return syncProfile.UserMappingsConfiguration;
            }
        }

        public bool Delete( int userMappingsConfigurationId )
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                // A missing id returns false instead of throwing.
                var configurationForDeletion = dbContext.UserMappingsConfigurations.Find(userMappingsConfigurationId);
                if (configurationForDeletion == null)
                {
                    return false;
                }
                dbContext.UserMappingsConfigurations.Remove(configurationForDeletion);
                dbContext.SaveChanges();
                return true;
            }
        }

        private UserMappingsConfiguration UpdateExistingConfiguration(
            UserMappingsConfiguration userMappingsConfiguration,
            SynchronizerDbContext dbContext )
        {
            var existingConfiguration = dbContext.UserMappingsConfigurations.Find(userMappingsConfiguration.Id);
            if (existingConfiguration == null)
            {
                throw new ObjectNotFoundException($"Could not update UserMappingConfiguration because configuration with id {userMappingsConfiguration.Id} does not exist in database.");
            }

            // Values are copied onto the row loaded in this context, so only that tracked entity
            // is written.
            existingConfiguration.UpdateWithOtherConfiguration(userMappingsConfiguration);

            dbContext.SaveChanges();

            return existingConfiguration;
        }

        private UserMappingsConfiguration CreateNewConfiguration(
            UserMappingsConfiguration userMappingsConfiguration,
            SynchronizerDbContext dbContext )
        {
            // A blank entity is added and then filled, so the returned instance is tracked and
            // gets its generated id on save.
            UserMappingsConfiguration newUserMappingsConfiguration = dbContext.UserMappingsConfigurations.Add(new UserMappingsConfiguration());
            newUserMappingsConfiguration.UpdateWithOtherConfiguration(userMappingsConfiguration);

            dbContext.SaveChanges();
            return newUserMappingsConfiguration;
        }
    }
}
