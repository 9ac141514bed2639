/*
 * Reads and writes user mappings that belong to one user-mappings configuration, each call with
 * its own context. Lookups by Jira account id, Jira username or TFS display name are scoped to the
 * configuration's id and return the first match as an `Option`, rejecting a null key. Saving first
 * checks that the configuration exists. A non-zero mapping id then means update and zero means
 * insert, and in both cases the values are copied onto a tracked entity and linked to that
 * configuration. Deleting reports through its result whether the mapping existed.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Validation;
using System.Linq;
using LanguageExt;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Exceptions;

namespace synchronizer.Tfs4jira2.Repositories
{
    public class UserMappingRepository
    {
        public virtual IList<UserMapping> GetAll(int userMappingsConfigurationId)
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                // The query is materialized inside the `using` block because the context is
                // disposed on return.
                return GetMappingsForConfig(userMappingsConfigurationId, dbContext).ToList();
            }
        }

        public bool HasAnyMapping(int userMappingsConfigurationId)
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                return GetMappingsForConfig(userMappingsConfigurationId, dbContext).Any();
            }
        }

        public virtual Option<UserMapping> GetByJiraAccountId(int userMappingsConfigurationId, string jiraAccountId)
        {
            // A null key is rejected up front, before any database call.
            if( jiraAccountId == null )
                throw new ArgumentException($"{nameof( jiraAccountId )} argument cannot be null");

            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                // The comparison is part of the database query, and when several mappings share
                // the key only the first one returned counts; a null result becomes `None`.
                return GetMappingsForConfig(userMappingsConfigurationId, dbContext)
                    .FirstOrDefault(userMapping => string.Equals(userMapping.JiraAccountId, jiraAccountId));
            }
        }

        public virtual Option<UserMapping> GetByJiraUsername(int userMappingsConfigurationId, string jiraUsername)
        {
            if( jiraUsername == null )
                throw new ArgumentException($"{nameof( jiraUsername )} argument cannot be null");

            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                return GetMappingsForConfig(userMappingsConfigurationId, dbContext)
                    .FirstOrDefault(userMapping => string.Equals(userMapping.JiraUsername, jiraUsername));
            }
        }

        public virtual Option<UserMapping> GetByTfsDisplayName( int userMappingsConfigurationId, string tfsDisplayName )
        {
            if( tfsDisplayName == null )
                throw new ArgumentException($"{nameof( tfsDisplayName )} argument cannot be null");

            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                return GetMappingsForConfig(userMappingsConfigurationId, dbContext)
                    .FirstOrDefault(userMapping => string.Equals(userMapping.TfsUserDisplayName, tfsDisplayName));
            }
        }

        public UserMapping Save( int userMappingsConfigurationId, UserMapping userMapping )
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                var userMappingsConfiguration =
                    dbContext.UserMappingsConfigurations.FirstOrDefault(
                        configuration => configuration.Id == userMappingsConfigurationId);

                // A mapping cannot be saved against a configuration id that does not exist,
                // whether it is new or existing.
                if (userMappingsConfiguration == null)
                    throw new ObjectNotFoundException( $"Could not find userMappingsConfiguration with id: {userMappingsConfigurationId}"
                    );

                // The id decides the path: zero means the mapping has never been stored, and any
                // other value must already exist or the update throws.
                if (userMapping.Id != 0)
                {
                    return UpdateExistingMapping(userMappingsConfiguration, userMapping, dbContext);
                }
                else
                {
                    return CreateNewMapping(userMappingsConfiguration, userMapping, dbContext);
                }
            }
        }

        public bool Delete( int userMappingId )
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                var mappingForDeletion = dbContext.UserMappings.Find(userMappingId);
                if (mappingForDeletion == null)
                {
                    return false;
                }
                dbContext.UserMappings.Remove(mappingForDeletion);
                dbContext.SaveChanges();
                return true;
            }
        }

        private UserMapping UpdateExistingMapping(
            UserMappingsConfiguration userMappingsConfiguration,
            UserMapping userMapping,
            SynchronizerDbContext dbContext )
        {
            var existingMapping = dbContext.UserMappings.FirstOrDefault(mapping => mapping.Id == userMapping.Id);
            if (existingMapping == null)
            {
                throw new ObjectNotFoundException($"Could not update UserMapping because mapping with id {userMapping.Id} does not exist in database.");
            }

            // Values are copied onto the tracked entity instead of attaching the caller's object,
            // so the caller's instance stays detached and only the tracked row is written.
            existingMapping.UpdateFromOtherMapping(userMapping);
            // The mapping is (re)linked to the configuration loaded in this same context, which
            // can move it to another configuration.
            existingMapping.UserMappingsConfiguration = userMappingsConfiguration;
            dbContext.SaveChanges();
            return existingMapping;
        }

        private UserMapping CreateNewMapping(
            UserMappingsConfiguration userMappingsConfiguration,
            UserMapping userMapping,
            SynchronizerDbContext dbContext )
        {
            // A blank entity is added and then filled, so the returned object is the tracked one
            // and carries the database-generated id after `SaveChanges`.
            UserMapping newUserMapping = dbContext.UserMappings.Add(new UserMapping());
            newUserMapping.UpdateFromOtherMapping(userMapping);
            newUserMapping.UserMappingsConfiguration = userMappingsConfiguration;

            dbContext.SaveChanges();

            return newUserMapping;
        }

        /// <summary>
        /// Returns an unexecuted query; callers must enumerate it before the context is disposed.
        /// </summary>
        private IQueryable<UserMapping> GetMappingsForConfig( int userMappingsConfigurationId, SynchronizerDbContext dbContext )
        {
            return dbContext.UserMappings.Where( mapping => mapping.UserMappingsConfiguration.Id == userMappingsConfigurationId );
        }
    }
}
