/*
 * Stores and edits a profile's link type mappings. Each public method opens its own database
 * context and disposes it before returning. Reads and additions go through
 * GetOrCreateItemsLinkingConfiguration, which loads the profile with its configurations and
 * mappings and stores an empty configuration if the profile has none, so a new mapping always has
 * a saved configuration Id to point to. The lists of available link types are fetched live from
 * the profile's Jira and TFS connections rather than from the database. Copying between profiles
 * only builds new entities on the target profile and saves nothing itself.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Threading;
using log4net;
using synchronizer.Connectors.Tfs;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Models.Tfs;
using synchronizer.Tfs4jira2.Exceptions;
using synchronizer.Tfs4jira2.Synchronization.Sources;

namespace synchronizer.Tfs4jira2.Configuration.Services
{
    /// <summary>
    /// Reads and edits the link type mappings of a profile. Synchronization consults only the
    /// first linking configuration of a profile, so this service keeps exactly one per profile and
    /// lets each Jira link type and each TFS link type take part in one mapping at most.
    /// </summary>
    public class ItemsLinkingConfigurationService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ItemsLinkingConfigurationService));

        /// <summary>
        /// Returns the profile's linking configuration with its mappings; a profile without one
        /// gets an empty configuration stored first.
        /// </summary>
        public ItemsLinkingConfiguration GetItemsLinkingConfiguration(SyncProfile syncProfile)
        {
            using (var context = DbContextProvider.GetContext())
            {
                // Even this read can write to the database, because a profile without a
                // configuration gets one stored before it is returned.
                return GetOrCreateItemsLinkingConfiguration(context, syncProfile.Guid);
            }
        }

        /// <summary>
        /// Validates the input, refuses a conflicting mapping, then inserts a new row under the
        /// profile's single configuration and returns that saved entity.
        /// </summary>
        public ItemsLinkTypesMapping AddLinksTypeMapping(SyncProfile syncProfile, ItemsLinkTypesMapping newItemsLinkTypesMapping)
        {
            // A null body or an empty TFS link type is refused with 400 before the database is
            // touched.
            if (newItemsLinkTypesMapping == null || string.IsNullOrEmpty(newItemsLinkTypesMapping.TfsLinkType))
            {
                throw new ConfigurationHttpException(HttpStatusCode.BadRequest, "Malformed input data");
            }

            using (var context = DbContextProvider.GetContext())
            {
                var itemsLinkingConfiguration = GetOrCreateItemsLinkingConfiguration(context, syncProfile.Guid);

                // The mappings are already loaded by the Include in
                // GetOrCreateItemsLinkingConfiguration, so this check runs in memory with ordinal,
                // case-sensitive string equality. For example, if "Blocks"↔"Parent" exists,
                // "Blocks"↔"Related" conflicts on the Jira side and "Relates"↔"Parent" conflicts
                // on the TFS side.
                if (itemsLinkingConfiguration.LinkTypesMappings.Any(mapping =>
                    mapping.JiraLinkType == newItemsLinkTypesMapping.JiraLinkType
                    || mapping.TfsLinkType == newItemsLinkTypesMapping.TfsLinkType))
                {
                    throw new ConfigurationHttpException(HttpStatusCode.Conflict,
                        $"Jira link type {newItemsLinkTypesMapping.JiraLinkType} or TFS link type {newItemsLinkTypesMapping.TfsLinkType} is already mapped");
                }

                // Only the three editable values are copied from the input, so an Id or
                // configuration id sent by the caller is ignored. The row is always attached to
                // the configuration found above.
                var itemsLinkTypesMapping = new ItemsLinkTypesMapping
                {
                    JiraLinkType = newItemsLinkTypesMapping.JiraLinkType,
                    TfsLinkType = newItemsLinkTypesMapping.TfsLinkType,
                    IsLinkDirectionInverted = newItemsLinkTypesMapping.IsLinkDirectionInverted,
                    ItemsLinkingConfigurationId = itemsLinkingConfiguration.Id
                };
                context.ItemsLinkTypesMappings.Add(itemsLinkTypesMapping);
                context.SaveChanges();

                Log.Info($"Added {itemsLinkTypesMapping} to profile \"{syncProfile.Name}\"");
                return itemsLinkTypesMapping;
            }
        }

        /// <summary>
        /// The mapping is found by its Id alone, without checking which profile it belongs to; an
        /// unknown Id gives 404.
        /// </summary>
        public void DeleteLinksTypeMapping(int typesMappingId)
        {
            using (var context = DbContextProvider.GetContext())
            {
                var itemsLinkTypesMapping = context.ItemsLinkTypesMappings.FirstOrDefault(mapping => mapping.Id == typesMappingId);

                if (itemsLinkTypesMapping == null)
                {
                    throw new ConfigurationHttpException(HttpStatusCode.NotFound, $"Links type mapping with id {typesMappingId} not found");
                }

                context.ItemsLinkTypesMappings.Remove(itemsLinkTypesMapping);
                context.SaveChanges();

                Log.Info($"Removed {itemsLinkTypesMapping}");
            }
        }

        /// <summary>
        /// Item1 holds the Jira link types, Item2 the TFS link types the profile's server offers.
        /// </summary>
        public Tuple<IList<JiraSource.JiraLinkTypeWithLabels>, IList<TfsLinkTypeWithLabels>> GetAvailableValues(
            SynchronizationProfile synchronizationProfile, CancellationToken cancellationToken)
        {
            // Jira is queried first, then TFS; only the TFS call receives the cancellation token.
            var jiraLinkTypes = GetJiraAvailableValues(synchronizationProfile);
            var tfsLinkTypes = TfsLinkTypesViewSourceFactory.GetLinkTypesSourceSource(synchronizationProfile)
                .GetAvailableItemsLinkTypes(cancellationToken)
                .ToList();

            // The cast makes Tuple.Create infer IList for the second item; without it the List
            // type would not match the declared return type.
            return Tuple.Create(jiraLinkTypes, (IList<TfsLinkTypeWithLabels>) tfsLinkTypes);
        }

        public IList<JiraSource.JiraLinkTypeWithLabels> GetJiraAvailableValues(SynchronizationProfile synchronizationProfile)
        {
            return new JiraSource(synchronizationProfile).GetAvailableItemsLinkTypes();
        }

        /// <summary>
        /// The base profile's mappings are copied as new rows, so both profiles can be edited
        /// independently; the copies are stored together with the new profile.
        /// </summary>
        public void CopyItemsLinkingConfiguration(SyncProfile baseSyncProfile, SyncProfile newSyncProfile)
        {
            // A null collection on the base profile or on one of its configurations is treated as
            // empty. The new entities have no keys set, so nothing links back to the base
            // profile's rows. Example: a base configuration with two mappings gives the new
            // profile one configuration holding two new mapping objects.
            newSyncProfile.ItemsLinkingConfigurations = (baseSyncProfile.ItemsLinkingConfigurations ?? new List<ItemsLinkingConfiguration>())
                .Select(baseConfiguration => new ItemsLinkingConfiguration
                {
                    LinkTypesMappings = (baseConfiguration.LinkTypesMappings ?? new List<ItemsLinkTypesMapping>())
                        .Select(baseMapping => new ItemsLinkTypesMapping
                        {
                            JiraLinkType = baseMapping.JiraLinkType,
                            TfsLinkType = baseMapping.TfsLinkType,
                            IsLinkDirectionInverted = baseMapping.IsLinkDirectionInverted
                        })
                        .ToList()
                })
                .ToList();
        }

        /// <summary>
        /// Throws 404 for an unknown profile Guid; otherwise returns the first configuration with
        /// its mappings loaded.
        /// </summary>
        private static ItemsLinkingConfiguration GetOrCreateItemsLinkingConfiguration(SynchronizerDbContext context, Guid profileGuid)
        {
            // The Include loads configurations and their mappings in one query, so callers can
            // inspect LinkTypesMappings without further loading.
            var profileEntity = context.Profiles
                .Include(profile => profile.ItemsLinkingConfigurations.Select(configuration => configuration.LinkTypesMappings))
                .FirstOrDefault(profile => profile.Guid == profileGuid);

            if (profileEntity == null)
            {
                throw new ConfigurationHttpException(HttpStatusCode.NotFound, $"Synchronization profile with guid {profileGuid} not found");
            }

            var itemsLinkingConfiguration = profileEntity.ItemsLinkingConfigurations.FirstOrDefault();
            if (itemsLinkingConfiguration == null)
            {
                itemsLinkingConfiguration = new ItemsLinkingConfiguration
                {
                    LinkTypesMappings = new List<ItemsLinkTypesMapping>()
                };
                profileEntity.ItemsLinkingConfigurations.Add(itemsLinkingConfiguration);
                // The configuration is saved at once so that it has a database Id;
                // AddLinksTypeMapping copies that Id into the new mapping's foreign key.
                context.SaveChanges();
            }

            return itemsLinkingConfiguration;
        }
    }
}
