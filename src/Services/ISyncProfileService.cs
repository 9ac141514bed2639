using synchronizer.Domain.Entity;
using synchronizer.Domain;
using synchronizer.Exceptions;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace synchronizer.Services
{
    /// <summary>
    /// Persistence of sync profiles with their field mappings, value mappings, filters, errors and
    /// forced-sync marks.
    /// </summary>
    public interface ISyncProfileService : IConfigured
    {
        SyncProfile Get(Guid guid);

        void Add(SyncProfile profile);

        ICollection<SyncProfile> GetAll(CancellationToken cancellationToken);

        void Delete(SyncProfile profile);

        void SetEnabled(SyncProfile profile, bool enabled);

        /// <summary>
        /// wasSuccessful tells whether this attempt counts as a successful scan as well as an
        /// attempted one.
        /// </summary>
        void UpdateLastScanDates(SyncProfile profile, DateTime lastAttemptedScanDate, bool wasSuccessful);

        void Save(SyncProfile profile);

        /// <summary>
        /// This will create a deep copy of this profile, along with its FieldMappings and SynchronizationFilters.
        /// </summary>
        /// <param name="oldSyncProfile"> Profile to get data from </param>
        /// <param name="newSyncProfileName"> Name for the new profile, must be unique </param>
        /// <param name="enableNewSyncProfile"> Whether the new SyncProfile should be Enabled </param>
        /// <returns>SyncProfile</returns>
        SyncProfile CreateNewSyncProfileBasedOnExisting(SyncProfile oldSyncProfile, string newSyncProfileName, bool enableNewSyncProfile);

        /// <summary>
        /// Add list of default mappings to the profile
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="cancellationToken"></param>
        void AddDefaultMappings(SyncProfile profile, CancellationToken cancellationToken);

        /// <summary>
        /// Unlike AddDefaultMappings, this adds only the subtask mapping and does nothing when it
        /// already exists.
        /// </summary>
        void AddDefaultSubtasksMappingIfAbsent(SyncProfile profile, CancellationToken cancellationToken);

        /// <summary>
        /// Add custom field mappings to existing profile. This method has no FieldMappings in it, please refer to <see cref="AddDefaultMappings"/> if you need standard Mappings.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="jiraField"></param>
        /// <param name="tfsField"></param>
        /// <param name="cancellationToken"></param>
        FieldMapping AddMapping(SyncProfile profile, string jiraField, string tfsField, CancellationToken cancellationToken);

        void AddSynchronizationFilter(SyncProfile profile, SynchronizationFilter filter);

        void UpdateSynchronizationFilter(SyncProfile profile, SynchronizationFilter newFilter);

        /// <summary>
        /// Sets how filters of one FilterType combine, one setting per type.
        /// </summary>
        void UpdateSynchronizationFilterMatching(SyncProfile profile, FilterMatching filterMatching, FilterType filterType);

        /// <summary>
        /// Returns the profile after the change, so callers should use the returned object.
        /// </summary>
        SyncProfile RemoveSynchronizationFilter(SyncProfile profile, int filterId);

        SyncProfile RemoveMapping(SyncProfile profile, int mappingId);

        void RemoveAllMappings(SyncProfile profile);

        /// <summary>
        /// Adds mapping from one value to another, so you can deal with enumeration fields.
        /// </summary>
        /// <param name="fieldMapping">Valid FieldMapping, see <see cref="AddMapping" /> or <see cref="AddDefaultMappings"/></param>
        /// <param name="jiraValue"></param>
        /// <param name="tfsValue"></param>
        /// <param name="allowDuplicates">Whether to validate for duplicates for TFS or Jira value.</param>
        /// <remarks>
        /// You cannot add duplicate mappings to both the same TFS and JIRA values.
        /// You can overwrite a TFS mapping by adding it with different JIRA values
        /// </remarks>
        ValueMapping AddValueMappingToMapping(SyncProfile profile, FieldMapping fieldMapping, string jiraValue, string tfsValue, bool allowDuplicates);

        /// <summary>
        /// Remove mapping of given value/s do some FieldMapping object. This method is safe and will never throw any exception.
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="fieldMapping">Mapping, must be valid.</param>
        /// <param name="ids">IDs of mapped values, can be one or more IDs. Cannot contain any invalid ID</param>
        /// <returns>The FieldMapping object as it is after changes.</returns>
        FieldMapping RemoveValueMappingFromMapping(SyncProfile profile, FieldMapping fieldMapping, int[] ids);

        /// <summary>
        /// Sets the exact value mapping to be default for the FieldMapping object
        /// </summary>
        /// <param name="profile"></param>
        /// <param name="defaultMappingId">ID of the value mapping, must be valid. This mapping must belong to given FieldMapping</param>
        FieldMapping SetDefaultValueMapping(SyncProfile profile, FieldMapping mapping, int defaultMappingId);

        /// <summary>
        /// Sets FieldMapping object as default. The previous default FieldMapping will not be default anymore.
        /// </summary>
        /// <param name="mappingId">ID of the FieldMapping</param>
        /// <returns>The default FieldMapping</returns>
        FieldMapping SetFieldMappingAsDefault(SyncProfile profile, int mappingId);

        /// <summary>
        /// mode and direction are plain ints, so callers must pass values the mapping understands.
        /// </summary>
        void SetMappingMode(SyncProfile profile, FieldMapping fieldMapping, int mode);

        void SetMappingJiraDefault(SyncProfile profile, FieldMapping fieldMapping, string value);

        void SetMappingTfsDefault(SyncProfile profile, FieldMapping fieldMapping, string value);

        void SetMappingDirection(SyncProfile profile, FieldMapping fieldMapping, int direction);

        void UpdateMappingFields(SyncProfile profile, FieldMapping fieldMapping, string jiraFieldName, string tfsFieldName, CancellationToken cancellationToken);

        /// <summary>
        /// A false useCustomSeparator goes back to the default list separator.
        /// </summary>
        void SetTfsListSeparator(SyncProfile profile, FieldMapping fieldMapping, bool useCustomSeparator);

        /// <summary>
        /// Forced-sync marks and sync errors are keyed by the issue key and work item id pair.
        /// </summary>
        bool IsMarkedForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId);

        void RemoveSynchronizationError(SyncProfile profile, string issueKey, string workItemId);

        void RemoveSynchronizationErrors(SyncProfile profile);

        void MarkForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId);

        void MarkAllForForcedSynchronization(SyncProfile profile);

        /// <summary>
        /// To be called when either created or updated
        /// </summary>
        /// <param name="context"></param>
        /// <param name="issueKey"></param>
        /// <param name="workItemId"></param>
        /// <param name="exception"></param>
        /// <returns></returns>
        Task SaveSynchronizationOrError(SynchronizationContext context, string issueKey, int? workItemId, SynchronizationException exception, SaveSynchronizationFlags flags, CancellationToken cancellationToken);

        /// <summary>
        /// Get the current <see cref="SynchronizerDbContext"/>
        /// </summary>
        /// <returns></returns>
        SynchronizerDbContext GetContext();

        IApplicationSettingsContext GetApplicationSettingsContext();

        /// <summary>
        /// Generic lookup of a context type; T must be a class implementing ISynchronizerContext.
        /// </summary>
        T GetContext<T>() where T : class, ISynchronizerContext;

        void CreateUserMappingsConfigurationIfNeeded(SyncProfile profile);
    }
}
