/*
 * Moves a sync profile's value-map user field mappings into a user mappings configuration, and for
 * on-demand Jira profiles also runs an enricher over the field mappings. It selects field mappings
 * that pair a Jira user field with a TFS user-name field in value-map mode. Their value pairs
 * become de-duplicated user mappings saved under the new configuration's id. Defaults are copied
 * from the highest-ranked mapping, then the configuration is saved. Last, those field mappings are
 * switched to user-mapping mode in the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using synchronizer.Extensions;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Repositories;

namespace synchronizer.Tfs4jira2.Services
{
    public class ValueMappingsToUserMappingsConfiguration
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ValueMappingsToUserMappingsConfiguration));


        private readonly JiraUsersProvider jiraUsersProvider;
        private readonly UserMappingRepository userMappingRepository;
        private readonly UserMappingsConfigurationRepository userMappingsConfigurationRepository;

        public ValueMappingsToUserMappingsConfiguration(UserMappingsConfigurationRepository userMappingsConfigurationRepository, UserMappingRepository userMappingRepository, JiraUsersProvider jiraUsersProvider)
        {
            this.userMappingsConfigurationRepository = userMappingsConfigurationRepository;
            this.userMappingRepository = userMappingRepository;
            this.jiraUsersProvider = jiraUsersProvider;
        }

        public void Migrate(SyncProfile syncProfile)
        {
            Log.Info($"Creating UsersMappingsConfiguration for {syncProfile}");

            CreateUserMappingsConfiguration(syncProfile);
            if (syncProfile.OnDemandJira)
            {
                var fieldMappingsWithMapValuesEnricher = new Migrations.UserMappings.FieldMappingsWithMapValuesEnricher(syncProfile, jiraUsersProvider);
                fieldMappingsWithMapValuesEnricher.Enrich();
            }
        }

        /// <summary>
        /// The configuration is created first so its Id exists when user mappings are saved.
        /// Defaults are copied onto it before it is saved. Mapping modes change last, in a separate
        /// database context.
        /// </summary>
        private void CreateUserMappingsConfiguration(SyncProfile syncProfile)
        {
            var fieldMetaSource = Connectors.Tfs.TfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(syncProfile));
            var userMappingsConfiguration = userMappingsConfigurationRepository.CreateNewConfigurationForSyncProfile(syncProfile.Guid);

            // A mapping must pass all three filters. The TFS user-name check goes through a field
            // meta source built from this profile, with no cancellation.
            var userFieldMappings = syncProfile.FieldMappings
                .Filter(fieldMapping => fieldMapping.IsJiraFieldUserField)
                .Filter(fieldMapping => fieldMetaSource.IsTfsUserNameField(fieldMapping, CancellationToken.None))
                .Filter(fieldMapping => fieldMapping.MappingMode == FieldMapping.FieldValueMappingMode.BY_MAPPING_VALUES)
                .ToList();

            ConvertFieldMappingsToUserMappings(userMappingsConfiguration, userFieldMappings)
                .ForEach(userMapping => userMappingRepository.Save(userMappingsConfiguration.Id, userMapping));

            AttempToCopyDefaultValues(userFieldMappings, userMappingsConfiguration);

            userMappingsConfigurationRepository.Save(userMappingsConfiguration);

            SetUserMapModeForFieldMappings(userFieldMappings);
        }

        /// <summary>
        /// Loads each mapping entity by Id in a fresh context, sets its mode, and stores all
        /// changes with one SaveChanges call.
        /// </summary>
        private void SetUserMapModeForFieldMappings(List<FieldMapping> fieldMappingsBeingUserFieldMappings)
        {
            using (var dbContext = Db.DbContextProvider.GetContext())
            {
                fieldMappingsBeingUserFieldMappings.ForEach(mapping =>
                {
                    var entity = dbContext.FieldMappings.Find(mapping.Id);
                    entity.MappingMode = FieldMapping.FieldValueMappingMode.BY_USER_MAPPING;
                });
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Only the first mapping after sorting is used. A non-empty JiraDefaultValue becomes
        /// DefaultTfsUserDisplayName, and a non-empty TfsDefaultValue sets the Jira-side default.
        /// With no qualifying mapping, nothing changes.
        /// </summary>
        public void AttempToCopyDefaultValues(List<FieldMapping> userFieldMappings, UserMappingsConfiguration userMappingsConfiguration)
        {
            var fieldMappingsOnlyWithMapValuesModeAndSortByPriority = GetFieldMappingsOnlyWithMapValuesModeAndSortByPriority(userFieldMappings);
            if (!fieldMappingsOnlyWithMapValuesModeAndSortByPriority.Any())
            {
                return;
            }

            var fieldMapping = fieldMappingsOnlyWithMapValuesModeAndSortByPriority[0];
            if (!string.IsNullOrEmpty(fieldMapping.JiraDefaultValue))
            {
                userMappingsConfiguration.DefaultTfsUserDisplayName = fieldMapping.JiraDefaultValue;
            }

            if (!string.IsNullOrEmpty(fieldMapping.TfsDefaultValue))
            {
                SetJiraDefaultValue(userMappingsConfiguration, fieldMapping);
            }
        }

        public List<FieldMapping> GetFieldMappingsOnlyWithMapValuesModeAndSortByPriority(List<FieldMapping> userFieldMappings)
        {
            var fieldMappingsUsingMappingsValues = userFieldMappings.Filter(userFieldMapping => userFieldMapping.IsUsingMappingValuesMode).ToList();
            fieldMappingsUsingMappingsValues.Sort(CompareFieldMappings);
            return fieldMappingsUsingMappingsValues;
        }

        /// <summary>
        /// Ranks assignee mappings in value-map mode ahead of all others, then mappings in
        /// value-map mode ahead of the rest; 0 means no preference. Example: an assignee mapping
        /// and a non-assignee mapping, both in value-map mode, sort assignee first.
        /// </summary>
        public int CompareFieldMappings(FieldMapping mappingA, FieldMapping mappingB)
        {
            if (mappingA.IsAssigneeMappingWithValueMapMode && !mappingB.IsAssigneeMappingWithValueMapMode)
            {
                return -1;
            }
            if (!mappingA.IsAssigneeMappingWithValueMapMode && mappingB.IsAssigneeMappingWithValueMapMode)
            {
                return 1;
            }

            if (mappingA.IsUsingMappingValuesMode && !mappingB.IsUsingMappingValuesMode)
            {
                return -1;
            }
            if (!mappingA.IsUsingMappingValuesMode && mappingB.IsUsingMappingValuesMode)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Keeps the first mapping of each group the comparer treats as equal, and returns the
        /// result as a list.
        /// </summary>
        public IEnumerable<UserMapping> GetUniqUserMappings(IEnumerable<UserMapping> userMappingsWithPotentialDuplicates)
        {
            return userMappingsWithPotentialDuplicates.Distinct(new UserMappingEqualityComparer()).ToList();
        }

        /// <summary>
        /// A special TFS default is copied to every Jira default on the configuration; any other
        /// value becomes DefaultJiraUsername.
        /// </summary>
        private void SetJiraDefaultValue(UserMappingsConfiguration userMappingsConfiguration, FieldMapping userFieldMapping)
        {
            if (userFieldMapping.IsTfsDefaultSpecialValue)
            {
                userMappingsConfiguration.AssignToAllJiraDefaultsSameValue(userFieldMapping.TfsDefaultValue);
            }
            else
            {
                userMappingsConfiguration.DefaultJiraUsername = userFieldMapping.TfsDefaultValue;
            }
        }

        /// <summary>
        /// Flattens the value mappings of all selected fields into one UserMapping per Jira and TFS
        /// value pair, then removes duplicates.
        /// </summary>
        private IEnumerable<UserMapping> ConvertFieldMappingsToUserMappings(UserMappingsConfiguration userMappingsConfiguration, List<FieldMapping> userFieldMappings)
        {
            var userMappings = userFieldMappings
                .SelectMany(userFieldMapping => userFieldMapping.ValueMappings)
                .Select(valueMapping => new UserMapping(valueMapping.JiraValue, valueMapping.TfsValue, userMappingsConfiguration));
            return GetUniqUserMappings(userMappings);
        }

        /// <summary>
        /// Two mappings are equal when they share a non-empty Jira username or a non-empty TFS
        /// display name. Example: two pairs with the same Jira username but different display names
        /// count as duplicates.
        /// </summary>
        private class UserMappingEqualityComparer : IEqualityComparer<UserMapping>
        {
            private const int FIXED_VALUE_TO_IGNORE_HASHCODE_COMPARISON = 0;

            public bool Equals(UserMapping a, UserMapping b)
            {
                var isMappingUsernamesTheSame = !string.IsNullOrEmpty(a.JiraUsername) && a.JiraUsername.Equals(b.JiraUsername);
                var isMappingTfsUserDisplayNameTheSame = !string.IsNullOrEmpty(a.TfsUserDisplayName) && a.TfsUserDisplayName.Equals(b.TfsUserDisplayName);
                return isMappingUsernamesTheSame || isMappingTfsUserDisplayNameTheSame;
            }

            /// <summary>
            /// A constant hash puts every mapping in one bucket, so Distinct decides purely by
            /// Equals. That matters because equality can rest on either of two fields.
            /// </summary>
            public int GetHashCode(UserMapping obj)
            {
                return FIXED_VALUE_TO_IGNORE_HASHCODE_COMPARISON;
            }
        }
    }
}
