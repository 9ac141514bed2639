/*
 * Fills in missing Jira details for a configuration's stored user mappings and for its default
 * Jira user, then saves the results through the repositories. Enrich first handles every stored
 * mapping that lacks the field its deployment type needs. When the configuration requires it,
 * Enrich then resolves the default Jira user. Lookups go through a UserMappingEnricher built from
 * the supplied users provider.
 */
using synchronizer.Extensions;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Migrations.UserMappings;
using synchronizer.Tfs4jira2.Repositories;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Tfs4jira2.Services
{
    public class UserMappingsConfigurationEnricher
    {
        private readonly UserMappingRepository userMappingRepository;
        private readonly UserMappingsConfigurationRepository userMappingsConfigurationRepository;
        private readonly UserMappingEnricher userMappingEnricher;

        public UserMappingsConfigurationEnricher(UserMappingRepository userMappingRepository, JiraUsersProvider jiraUsersProvider, UserMappingsConfigurationRepository userMappingsConfigurationRepository)
        {
            this.userMappingRepository = userMappingRepository;
            this.userMappingsConfigurationRepository = userMappingsConfigurationRepository;
            this.userMappingEnricher = new UserMappingEnricher(jiraUsersProvider);
        }

        public void Enrich(SynchronizationProfile synchronizationProfile, UserMappingsConfiguration userMappingsConfiguration)
        {
            EnrichUserMappings(synchronizationProfile, userMappingsConfiguration);
            if (userMappingsConfiguration.RequiresJiraDefaultsEnriching(synchronizationProfile))
            {
                EnrichJiraDefaultValues(synchronizationProfile, userMappingsConfiguration);
            }
        }

        public UserMappingsConfiguration EnrichJiraDefaultValues(SynchronizationProfile synchronizationProfile, UserMappingsConfiguration userMappingsConfiguration)
        {
            // The special default value is copied to all default fields unchanged, with no lookup.
            if (userMappingsConfiguration.IsJiraDefaultTheSpecialValue)
            {
                userMappingsConfiguration.AssignToAllJiraDefaultsSameValue(userMappingsConfiguration.DefaultJiraUsername);
            }
            else
            {
                // The default username is wrapped in a temporary mapping so that it passes through
                // the same enrichment as stored mappings.
                var unenrichedUserMapping = new UserMapping { JiraUsername = userMappingsConfiguration.DefaultJiraUsername };
                var enrichedUserMapping = userMappingEnricher.Enrich(synchronizationProfile, unenrichedUserMapping);
                SetJiraDefaultsFromMapping(userMappingsConfiguration, enrichedUserMapping);
            }

            // The configuration is saved in both branches, and the same instance that was changed
            // is returned.
            userMappingsConfigurationRepository.Save(userMappingsConfiguration);
            return userMappingsConfiguration;
        }

        public void EnrichUserMappings(SynchronizationProfile synchronizationProfile, UserMappingsConfiguration userMappingsConfiguration)
        {
            // Loads all mappings for this configuration id. Each one that needs work is enriched
            // and saved separately, so a failure partway leaves the earlier saves in place.
            IList<UserMapping> existingUserMappings = userMappingRepository.GetAll(userMappingsConfiguration.Id);

            GetUserMappingsRequiringEnriching(synchronizationProfile.JiraIsCloud, existingUserMappings)
                .ForEach(mapping =>
                {
                    UserMapping newUserMapping = userMappingEnricher.Enrich(synchronizationProfile, mapping);
                    userMappingRepository.Save(userMappingsConfiguration.Id, newUserMapping);
                });
        }

        public IList<UserMapping> GetUserMappingsRequiringEnriching(bool isJiraCloud, IList<UserMapping> userMappings)
        {
            // Cloud deployments need an account id and others need a display name; a mapping is
            // selected only when that field is null or empty. Example: on cloud, a mapping with a
            // display name but no account id is selected.
            if (isJiraCloud)
            {
                return userMappings.Filter(mapping => string.IsNullOrEmpty(mapping.JiraAccountId)).ToList();
            }
            else
            {
                return userMappings.Filter(mapping => string.IsNullOrEmpty(mapping.JiraDisplayName)).ToList();
            }
        }

        public void SetJiraDefaultsFromMapping(UserMappingsConfiguration userMappingsConfiguration, UserMapping userMapping)
        {
            // Overwrites all three defaults, including the username, with whatever values the
            // enriched mapping holds.
            userMappingsConfiguration.DefaultJiraAccountId = userMapping.JiraAccountId;
            userMappingsConfiguration.DefaultJiraDisplayName = userMapping.JiraDisplayName;
            userMappingsConfiguration.DefaultJiraUsername = userMapping.JiraUsername;
        }
    }
}
