/*
 * Stores and edits synchronization profiles in the database: creating, copying, enabling and
 * deleting them, and editing their field mappings, value mappings, filters, recorded
 * synchronizations and errors. Most public methods open their own context from DbContextProvider,
 * look the stored profile up by Guid through GetProfileOrThrowAe, change that tracked row and call
 * SaveChanges, so the profile object a caller passes mostly serves to find the stored one. New
 * field mappings get their types, mode and direction from field metadata fetched from Jira through
 * JiraService and from TFS through TfsFieldMetaSourceFactory. AddDefaultMappings builds a starting
 * set of type, subtask, status and text field mappings from those sources. During a sync run,
 * SaveSynchronizationOrError records either a synchronized issue and work item pair or an error
 * against the profile.
 */
using LanguageExt;
using log4net;
using Unity;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Tfs;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Mapping;
using synchronizer.Services.Analytics;
using synchronizer.Tfs4jira2.Repositories;
using synchronizer.Tfs4jira2.Synchronization.Caster;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static LanguageExt.Prelude;

namespace synchronizer.Services
{
    public class SyncProfileService : ISyncProfileService, IConfigured
    {
        /// <summary>
        /// Used only by SaveSynchronizationOrError, to read the linked Jira issue key from a TFS
        /// work item.
        /// </summary>
        private readonly TfsSynchronizedIssueCaster tfsSynchronizedIssueCaster = new TfsSynchronizedIssueCaster();

        /// <summary>
        /// JiraIssueTypeSubtaskField and TfsWorkItemTypeSubtaskField below are this prefix followed
        /// by the plain Jira field id "issuetype" and the TFS reference name "System.WorkItemType".
        /// </summary>
        private const string SUBTASK_TYPE_PREFIX = "###TFS4JIRA###.JIRA.subtask.";

        /// <summary>
        /// Jira custom field schema type keys and Jira field ids; entries without a dotted key,
        /// such as issuetype, assignee and priority, are plain Jira field ids.
        /// </summary>
        public const string JiraTextField = "com.atlassian.jira.plugin.system.customfieldtypes:textfield";
        public const string JiraTextAreaField = "com.atlassian.jira.plugin.system.customfieldtypes:textarea";
        /// <summary>
        /// Status and resolution use the ###TFS4JIRA### marker instead of a Jira field id;
        /// AddStatusesDefaultMappings pairs JiraStatusField with TfsStatusField.
        /// </summary>
        public const string JiraStatusField = "###TFS4JIRA###.JIRA.Status";
        public const string JiraResolutionField = "###TFS4JIRA###.JIRA.Resolution";
        public const string JiraIssueTypeField = "issuetype";
        public const string JiraIssueTypeSubtaskField = "###TFS4JIRA###.JIRA.subtask.issuetype";
        public const string JiraAssigneeField = "assignee";
        public const string JiraReporterField = "reporter";
        public const string JIRA_ATTACHMENT_FIELD = "attachment";
        public const string JiraPriorityField = "priority";
        public const string JIRA_EPIC_NAME_FIELD_NAME = "Epic Name";
        public const string JIRA_EPIC_ISSUE_TYPE = "Epic";
        public const string JiraCascadingSelectField = "com.atlassian.jira.plugin.system.customfieldtypes:cascadingselect";
        public const string JiraSprintField = "com.pyxis.greenhopper.jira:gh-sprint";
        public const string JiraEpicLinkField = "com.pyxis.greenhopper.jira:gh-epic-link";
        public const string JIRA_EPIC_NAME_FIELD_SCHEMA = "com.pyxis.greenhopper.jira:gh-epic-label";

        /// <summary>
        /// TFS field reference names, followed by TFS field type names that mapping code compares
        /// with a field's reported type.
        /// </summary>
        public const string TfsTagsField = "System.Tags";
        public const string TFS_AREA_PATH_FIELD = "System.AreaPath";
        public const string TFS_ITERATION_PATH_FIELD = "System.IterationPath";
        public const string TfsTestStepsField = "Microsoft.VSTS.TCM.Steps";
        /// <summary>
        /// AddDefaultValueMapping falls back to TfsStringFieldType for a side whose field is the
        /// "defaultValue" marker and so has no metadata.
        /// </summary>
        public const string TfsTreePathFieldType = "TreePath";
        public const string TfsHtmlFieldType = "Html";
        public const string TfsStringFieldType = "String";
        public const string TfsPlainTextFieldType = "PlainText";

        public const string JIRA_USER_FIELD_TYPE = "user";
        /// <summary>
        /// The three time tracking field ids are exactly the values IsTimeTrackingField accepts;
        /// the Name constants hold their display names.
        /// </summary>
        public const string JiraTimeTrackingEstimatedField = "timetrackingestimated";
        public const string JiraTimeTrackingEstimatedFieldName = "Time Tracking Estimated";
        public const string JiraTimeTrackingRemainingField = "timetrackingremaining";
        public const string JiraTimeTrackingRemainingFieldName = "Time Tracking Remaining";
        public const string JiraTimeTrackingLoggedField = "timetrackinglogged";
        public const string JiraTimeTrackingLoggedFieldName = "Time Tracking Logged";

        public const string TfsStatusField = "System.State";
        public const string TfsResolutionField = "Microsoft.VSTS.Common.ResolvedReason";
        public const string TfsChangedDateField = "System.ChangedDate";
        public const string TfsCreatedByField = "System.CreatedBy";
        public const string DefaultTfsWorkItemTypeField = "System.WorkItemType";
        public const string TfsWorkItemTypeSubtaskField = "###TFS4JIRA###.JIRA.subtask.System.WorkItemType";

        public const string TFS_REASON_FIELD = "System.Reason";
        public const string HIERARCHY_LINK_REFERENCE_NAME = "System.LinkTypes.Hierarchy";

        public const string TFS_TEAM_PROJECT_FIELD = "System.TeamProject";
        public const string ValueMappingSkipSpecialValue = "-skip-";
        public const string ValueMappingEmptySpecialValue = "-empty-";
        public const string ValueMappingRaiseErrorSpecialValue = "-error-";

        /// <summary>
        /// Signature of the edits that ModifyProfile runs on a tracked profile before saving it.
        /// </summary>
        private delegate void ModifySyncProfileDelegate(SyncProfile profile);

        private static readonly ILog Log = LogManager.GetLogger(typeof(SyncProfileService));
        public ISchedulerService SchedulerService { get; set; }
        public ISynchronizationService SynchronizationService { get; set; }
        public ITfsService TfsService { get; set; }
        public IJiraService JiraService { get; set; }
        public Tfs4jira2.Configuration.Services.ItemsLinkingConfigurationService ItemsLinkingConfigurationService { get; set; }

        /// <summary>
        /// Unity fills this property when it builds the service, because of the Dependency
        /// attribute.
        /// </summary>
        [Dependency]
        public IProfileConfigurationAnalyticsService ProfileConfigurationAnalyticsService { get; set; }

        /// <summary>
        /// Each call returns a fresh context from DbContextProvider, and callers dispose it with
        /// using.
        /// </summary>
        public SynchronizerDbContext GetContext()
        {
            return DbContextProvider.GetContext();
        }

        public IApplicationSettingsContext GetApplicationSettingsContext()
        {
            return DbContextProvider.GetContext();
        }

        /// <summary>
        /// Because of the as-cast, this returns null when the context does not implement T rather
        /// than throwing.
        /// </summary>
        public T GetContext<T>() 
            where T : class, ISynchronizerContext
        {
            return DbContextProvider.GetContext() as T;
        }

        /// <summary>
        /// Gives a profile that has both a Jira URL and a TFS URL a user mappings configuration of
        /// its own, saved through UserMappingsConfigurationRepository. The new configuration's id
        /// is written onto the profile object, and the caller must then save the profile. Add and
        /// Save both call this before their SaveChanges, so the id is stored in the same save. A
        /// profile lacking either URL, or already holding an id, is left as it is.
        /// </summary>
        public void CreateUserMappingsConfigurationIfNeeded(SyncProfile profile)
        {
            var isJiraRemote = !string.IsNullOrEmpty(profile.JiraUrl) && !string.IsNullOrEmpty(profile.TfsUrl);
            if (profile.UserMappingsConfigurationId == null && isJiraRemote)
            {
                var userMappingsConfigurationRepository = new UserMappingsConfigurationRepository();

                var config = profile.UserMappingsConfigurationId.IsNull()
                    ? new UserMappingsConfiguration(profile)
                    : userMappingsConfigurationRepository.GetById(Convert.ToInt32(profile.UserMappingsConfigurationId));

                profile.UserMappingsConfigurationId = userMappingsConfigurationRepository.Save(config).Id;
            }
        }

        /// <summary>
        /// Required by IConfigured; this class does no work in it.
        /// </summary>
        public void configured()
        {
        }

        /// <summary>
        /// Runs on a context the caller owns, which GetAll uses on profiles it is already tracking.
        /// If any field mapping already has JiraIssueTypeSubtaskField as its Jira side, this
        /// returns and the existing mapping is kept. Otherwise it adds that field paired with
        /// TfsWorkItemTypeSubtaskField and one value mapping, Sub-task to Task, without allowing
        /// duplicates.
        /// </summary>
        public void AddDefaultSubtasksMappingIfAbsent(SynchronizerDbContext context,  SyncProfile profile, CancellationToken cancellationToken)
        {
            if (profile.FieldMappings.Find(m => m.JiraField.Equals(JiraIssueTypeSubtaskField)) != null)
            {
                return;
            }
            var mapping = AddMapping(context, profile, JiraIssueTypeSubtaskField, TfsWorkItemTypeSubtaskField, cancellationToken);
            //Adding default value mappings
            AddValueMappingToMapping(context, profile, mapping, "Sub-task", "Task", false);
        }

        /// <summary>
        /// Same as the overload above, inside a context opened and disposed here.
        /// </summary>
        public void AddDefaultSubtasksMappingIfAbsent(SyncProfile profile, CancellationToken cancellationToken)
        {
            using (var context = GetContext())
            {
                AddDefaultSubtasksMappingIfAbsent(context, profile, cancellationToken);
            }
        }

        /// <summary>
        /// The order matters. AddStatusesDefaultMappings reloads the profile by Guid to read TFS
        /// states, so the type mapping saved by AddTypesDefaultMappings must already be stored when
        /// it runs. Each step saves its own changes, so if a later step throws, the mappings made
        /// by earlier steps stay stored.
        /// </summary>
        public void AddDefaultMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            AddTypesDefaultMappings(profile, cancellationToken);
            AddDefaultSubtasksMappingIfAbsent(profile, cancellationToken);
            AddStatusesDefaultMappings(profile, cancellationToken);
            AddFieldsDefaultMappings(profile, cancellationToken);
        }

        /// <summary>
        /// Maps the Jira issue type field to System.WorkItemType and then pairs common type names.
        /// Each pair is added only when Jira's allowed values contain the Jira name and TFS's
        /// contain the TFS name. For example, if TFS has no "User Story" type, New Feature is left
        /// unmapped while Bug and Task are still paired. Each default is checked against the
        /// opposite side's allowed values: JiraDefaultValue becomes "Bug" only if TFS allows "Bug",
        /// and TfsDefaultValue only if Jira allows it.
        /// </summary>
        private void AddTypesDefaultMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            var mapping = AddMapping(profile, JiraIssueTypeField, DefaultTfsWorkItemTypeField, cancellationToken);
            var jiraFieldsMetadata = JiraService.GetFieldMetadata(profile, mapping);
            var tfsFieldsMetadata = TfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile)).GetFieldMetadata(mapping, cancellationToken);

            var jiraAllowedValues = jiraFieldsMetadata.AllowedValues;
            var tfsAllowedValues = tfsFieldsMetadata.AllowedValues;
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Bug", "Bug", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Task", "Task", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "New Feature", "User Story", jiraAllowedValues, tfsAllowedValues);

            SetMappingJiraDefaultIfValueExists(profile, mapping, "Bug", tfsAllowedValues);
            SetMappingTfsDefaultIfValueExists(profile, mapping, "Bug", jiraAllowedValues);
        }

        private void AddStatusesDefaultMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            // Same shape as the type step. The TFS value is picked by what TFS offers: with states
            // {New, Active, Closed}, Open pairs with New and Closed with Closed; with {Active,
            // Done}, Open pairs with Active and Closed with Done. Each pair is still added only if
            // both values are allowed.
            var mapping = AddMapping(profile, JiraStatusField, TfsStatusField, cancellationToken);
            var jiraFieldsMetadata = JiraService.GetFieldMetadata(profile, mapping);
            // The saved profile holds the type mapping just added, whose types the REST source reads the states of.
            var tfsFieldsMetadata = TfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(Get(profile.Guid))).GetFieldMetadata(mapping, cancellationToken);

            var jiraAllowedValues = jiraFieldsMetadata.AllowedValues;
            var tfsAllowedValues = tfsFieldsMetadata.AllowedValues;
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Open", tfsAllowedValues.Contains("New") ? "New" : "Active", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Closed", tfsAllowedValues.Contains("Done") ? "Done" : "Closed", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "In Progress", "In Progress", jiraAllowedValues, tfsAllowedValues);
            AddValueMappingToMappingIfValuesExist(profile, mapping, "Resolved", "Resolved", jiraAllowedValues, tfsAllowedValues);

            // JiraDefaultValue gets the TFS state chosen for Open and is checked against TFS
            // values; TfsDefaultValue gets "Open" and is checked against Jira values, matching the
            // crossed pattern used for types.
            SetMappingJiraDefaultIfValueExists(profile, mapping, tfsAllowedValues.Contains("New") ? "New" : "Active", tfsAllowedValues);
            SetMappingTfsDefaultIfValueExists(profile, mapping, "Open", jiraAllowedValues);
        }

        private void AddFieldsDefaultMappings(SyncProfile profile, CancellationToken cancellationToken)
        {
            // Both field lists are fetched once and shared by the three attempts below instead of
            // being fetched for each pair.
            var jiraFields = JiraService.GetCachedFieldsMetadata(profile);
            var tfsSynchronizationProfile = new SynchronizationProfile(profile);
            var tfsFields = TfsFieldsSourceFactory
                .CreateFieldsSource(tfsSynchronizationProfile.TfsCredentials)
                .GetAllFields(tfsSynchronizationProfile.TfsProject, cancellationToken)
                .ToList();

            // Each pair is tried on its own, so a failure, such as the field already being mapped,
            // skips only that pair. Pairs whose field is missing on either side are skipped
            // without error.
            try	{ AddMappingIfFieldsExist(profile, "summary", "System.Title", jiraFields, tfsFields, cancellationToken); }
            catch { /* Ignore errors for optional mappings */ }
            try	{ AddMappingIfFieldsExist(profile, "description", "System.Description", jiraFields, tfsFields, cancellationToken); }
            catch { /* Ignore errors for optional mappings */ }
            try	{ AddMappingIfFieldsExist(profile, "environment", "Microsoft.VSTS.TCM.SystemInfo", jiraFields, tfsFields, cancellationToken); }
            catch { /* Ignore errors for optional mappings */ }

        }
        /// <summary>
        /// Returns null when no profile has this Guid; the entity comes from a context disposed
        /// before it is returned.
        /// </summary>
        public SyncProfile Get(Guid guid)
        {
            using (var context = GetContext())
            {
                return GetInternal(context, guid);
            }
        }

        /// <summary>
        /// Static so that the other static helpers, such as GetProfileOrThrowAe and
        /// SaveSynchronization, can find a profile in a context they were given.
        /// </summary>
        public static SyncProfile GetInternal(SynchronizerDbContext context, Guid guid)
        {
            return context.Profiles.Where(p => p.Guid == guid).FirstOrDefault();
        }

        public void Add(SyncProfile profile)
        {
            // Runs before the insert so the user mappings configuration id is part of the first
            // save.
            CreateUserMappingsConfigurationIfNeeded(profile);
            using (var context = GetContext())
            {
                context.Profiles.Add(profile);
                context.SaveChanges();

                Log.Info("Created profile \"" + profile.Name + "\"");
            }

        }

        /// <summary>
        /// Returns enabled profiles first and disabled ones after. Each enabled profile is first
        /// given the default subtask mapping if it lacks one. A failure there for one profile is
        /// logged as a warning and does not stop the listing or affect the other profiles. Field
        /// mappings are loaded eagerly for enabled profiles only.
        /// </summary>
        public ICollection<SyncProfile> GetAll(CancellationToken cancellationToken)
        {
            using (var context = GetContext())
            {
                var enabledProfiles = context.Profiles.Where(p => p.StateInt == (int)SyncProfileState.Enabled).Include(profile => profile.FieldMappings);
                foreach (var profile in enabledProfiles)
                {
                    try
                    {
                        AddDefaultSubtasksMappingIfAbsent(context, profile, cancellationToken);
                    }
                    catch (Exception e)
                    {
                        Log.Warn("Failed to add the default subtask mapping", e);
                    }
                }

                var disabledProfiles = context.Profiles.Where(p => p.StateInt != (int)SyncProfileState.Enabled);

                var ret = enabledProfiles.ToList();
                ret.AddRange(disabledProfiles.ToList());
                return ret;
            }
        }

        /// <summary>
        /// Public entry point that opens its own context. Mappings where either side is the
        /// "defaultValue" marker go to AddDefaultValueMapping, which skips the pairing rules in
        /// AssertIsPossibleToAddMapping.
        /// </summary>
        public FieldMapping AddMapping(SyncProfile profile, string jiraField, string tfsField, CancellationToken cancellationToken)
        {
            using (var context = GetContext())
            {
                if (jiraField.Equals("defaultValue") || tfsField.Equals("defaultValue"))
                {
                    return AddDefaultValueMapping(context, profile, jiraField, tfsField, cancellationToken);
                }
                else
                {
                    return AddMapping(context, profile, jiraField, tfsField, cancellationToken);
                }
            }
            
        }

        /// <summary>
        /// Makes one mapping the default among all mappings that share its Jira field or its TFS
        /// field. For example, with A↔X, A↔Y and B↔Y, making A↔X the default clears IsDefault on
        /// A↔X and A↔Y, then sets it back on A↔X; B↔Y keeps its flag because it shares neither
        /// field. Unknown profile or mapping id throws ArgumentException.
        /// </summary>
        public FieldMapping SetFieldMappingAsDefault(SyncProfile profile, int mappingId)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAe(context, profile);
                var fieldMapping = GetFieldMappingOrThrowAe(mappingId, dbProfile);
                foreach (var mapping in dbProfile.FieldMappings.Where(fm => fm.JiraField.Equals(fieldMapping.JiraField) || fm.TfsField.Equals(fieldMapping.TfsField)))
                {
                    mapping.IsDefault = false;
                }
                fieldMapping.IsDefault = true;
                context.SaveChanges();
                return fieldMapping;
            }
        }

        /// <summary>
        /// Context-owning overload that repeats the "defaultValue" routing, so direct callers such
        /// as AddDefaultSubtasksMappingIfAbsent get the same handling. Other failures, including
        /// rule violations from AssertIsPossibleToAddMapping and metadata errors, are logged at
        /// error level and rethrown unchanged.
        /// </summary>
        public FieldMapping AddMapping(SynchronizerDbContext context, SyncProfile profile, string jiraField, string tfsField, CancellationToken cancellationToken)
        {
            if (jiraField.Equals("defaultValue") || tfsField.Equals("defaultValue"))
            {
                return AddDefaultValueMapping(context, profile, jiraField, tfsField, cancellationToken);
            }
            try
            {
                var dbProfile = GetProfileOrThrowAe(context, profile);
                AssertIsPossibleToAddMapping(jiraField, tfsField, dbProfile.FieldMappings);
                return CreateFieldMapping(context, dbProfile, jiraField, tfsField, cancellationToken);
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Allows one field to be mapped to several fields on the other side only while those other
        /// fields are not shared. Adding A↔X throws if both A and X are already mapped. If only X
        /// is mapped, every existing mapping on X is checked, and adding fails if that mapping's
        /// Jira field is also used by another mapping. The check on A works the same way. For
        /// example, with A↔X and B↔X stored, adding A↔Y fails, because A↔X's TFS field X is also
        /// used by B↔X.
        /// </summary>
        private void AssertIsPossibleToAddMapping(string jiraField, string tfsField, List<FieldMapping> fieldsMappings)
        {
            var existsTfsFieldMapping = fieldsMappings.Any(mapping => mapping.TfsField.Equals(tfsField));
            var existsJiraFieldMapping = fieldsMappings.Any(mapping => mapping.JiraField.Equals(jiraField));

            if (existsJiraFieldMapping && existsTfsFieldMapping)
            {
                throw new ArgumentException(string.Format("Both Jira {0} field and TFS {1} field are already mapped.", jiraField, tfsField));
            }

            if (existsTfsFieldMapping)
            {
                foreach (var mapping in fieldsMappings.Where(mapping => mapping.TfsField.Equals(tfsField)))
                {
                    if (IsJiraFieldMappedToOtherTfsFields(mapping.Id, mapping.JiraField, fieldsMappings))
                    {
                        throw new ArgumentException(string.Format("Mapping for fields {0} <-> {1} cannot be added.", jiraField, tfsField));
                    }
                }
            }

            if (existsJiraFieldMapping)
            {
                foreach (var mapping in fieldsMappings.Where(mapping => mapping.JiraField.Equals(jiraField)))
                {
                    if (IsTfsFieldMappedToOtherJiraFields(mapping.Id, mapping.TfsField, fieldsMappings))
                    {
                        throw new ArgumentException(string.Format("Mapping for fields {0} <-> {1} cannot be added.", jiraField, tfsField));
                    }
                }
            }
        }

        /// <summary>
        /// True when some mapping other than the one with fieldMappingId also uses this TFS field.
        /// </summary>
        private bool IsTfsFieldMappedToOtherJiraFields(int fieldMappingId, string tfsField, List<FieldMapping> fieldsMappings)
        {
            return fieldsMappings.Any(mapping => !mapping.Id.Equals(fieldMappingId) && mapping.TfsField.Equals(tfsField));
        }

        /// <summary>
        /// True when some mapping other than the one with fieldMappingId also uses this Jira field.
        /// </summary>
        private bool IsJiraFieldMappedToOtherTfsFields(int fieldMappingId, string jiraField, List<FieldMapping> fieldsMappings)
        {
            return fieldsMappings.Any(mapping => !mapping.Id.Equals(fieldMappingId) && mapping.JiraField.Equals(jiraField));
        }

        private FieldMapping GetFieldMappingOrThrowAe(int mappingId, SyncProfile dbProfile)
        {
            var matchingFieldMapping = dbProfile.FieldMappings.FirstOrDefault(fm => fm.Id == mappingId);
            if (matchingFieldMapping == null)
            {
                throw new ArgumentException(string.Format("FieldMapping with id={0} was not found", mappingId));
            }
            return matchingFieldMapping;
        }

        /// <summary>
        /// Builds a mapping from both sides' field metadata. A null result from either source
        /// throws before anything is stored, and the analytics call runs only after a successful
        /// save.
        /// </summary>
        private FieldMapping CreateFieldMapping(SynchronizerDbContext context, SyncProfile profile, string jiraField, string tfsField, CancellationToken cancellationToken)
        {
            var mapping = new FieldMapping()
            {
                JiraField = jiraField,
                TfsField = tfsField,
            };

            var dbProfile = GetProfileOrThrowAe(context, profile);

            Log.Debug("calling JiraService.GetFieldMetadata()...");
            var jiraFieldMeta = JiraService.GetFieldMetadata(profile, mapping);

            if (jiraFieldMeta == null) throw new Exception("Error getting available fields data from JIRA");
            
            Log.Debug("calling tfsFieldMetaSource.GetFieldMetadata()...");
            // TFS metadata is read for the stored profile, while Jira metadata above is read for
            // the profile that was passed in.
            var tfsFieldMeta = TfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(dbProfile)).GetFieldMetadata(mapping, cancellationToken);
            
            if (tfsFieldMeta == null) throw new Exception("Error getting available fields data from TFS");
       
            mapping.JiraType = jiraFieldMeta.Type;
            mapping.JiraCustomFieldName = jiraFieldMeta.CustomFieldName;
            mapping.TfsType = tfsFieldMeta.Type;

            // Mode
            if (jiraFieldMeta.AllowedValues != null && tfsFieldMeta.AllowedValues != null && !mapping.IsUserMapping(jiraFieldMeta,tfsFieldMeta))
                mapping.MappingMode = 2;

            if (mapping.IsUserMapping(jiraFieldMeta, tfsFieldMeta))
                mapping.MappingMode = 3;

            // Direction
            if (!mapping.IsMappableToTfs())
                mapping.MappingDirection = MappingDirection.TfsToJira;
            if (!mapping.IsMappableToJira(jiraFieldMeta))
                mapping.MappingDirection = MappingDirection.JiraToTfs;
            if (mapping.IsMappableOnlyOnCreate(jiraFieldMeta))
                mapping.MappingDirection |= 4;

            dbProfile.FieldMappings.Add(mapping);
            context.SaveChanges();
            
            ProfileConfigurationAnalyticsService.FieldsMapped(String.Format("{0} - {1}", mapping.JiraField, mapping.TfsField));
            return mapping;
        }

        /// <summary>
        /// Handles pairs where one side is the "defaultValue" marker. Only the other, real field
        /// must not already appear in any mapping; the marker may repeat across mappings. The
        /// marker side has no metadata, so its type is set to TfsStringFieldType. Mode is always 2.
        /// Direction points away from the marker: a TFS marker gives TfsToJira, and a Jira marker
        /// gives JiraToTfs. Failures are logged at debug and error level and rethrown.
        /// </summary>
        private FieldMapping AddDefaultValueMapping(SynchronizerDbContext context, SyncProfile profile, string jiraField, string tfsField, CancellationToken cancellationToken)
        {
            try
            {
                var dbProfile = GetProfileOrThrowAe(context, profile);

                foreach (FieldMapping fieldMapping in dbProfile.FieldMappings)
                {
                    if (fieldMapping.JiraField.Equals(jiraField) && !jiraField.Equals("defaultValue"))
                    {
                        throw new ArgumentException("Mapping for " + jiraField + " already exists");
                    }

                    if (fieldMapping.TfsField.Equals(tfsField) && !tfsField.Equals("defaultValue"))
                    {
                        throw new ArgumentException("Mapping for " + tfsField + " already exists");
                    }
                }


                var mapping = new FieldMapping()
                {
                    JiraField = jiraField,
                    TfsField = tfsField
                };


                Log.Debug("calling JiraService.GetFieldMetadata()...");
                var jiraFieldMeta = JiraService.GetFieldMetadata(profile, mapping);
                
                // A null Jira result is accepted only when the Jira side is the marker; for a real
                // Jira field it is an error.
                if (jiraFieldMeta == null && !jiraField.Equals("defaultValue")) throw new Exception("Error getting available fields data from JIRA");

                mapping.JiraType = jiraFieldMeta == null ? TfsStringFieldType : jiraFieldMeta.Type;

                Log.Debug("calling TfsService.GetFieldMetadata()...");
                TfsFieldMeta tfsFieldMeta = null;
                if (!tfsField.Equals("defaultValue"))
                {
                    // TFS metadata is fetched only for a real TFS field, from the profile as
                    // passed in rather than the stored one.
                    tfsFieldMeta = TfsFieldMetaSourceFactory.GetFieldMetaSource(new SynchronizationProfile(profile)).GetFieldMetadata(mapping, cancellationToken);
                    if (tfsFieldMeta == null) throw new Exception("Error getting available fields data from TFS");
                }
                mapping.TfsType = tfsFieldMeta == null ? TfsStringFieldType : tfsFieldMeta.Type;

                mapping.MappingMode = 2;

                if (tfsField.Equals("defaultValue"))
                {
                    mapping.MappingDirection = MappingDirection.TfsToJira;
                }
                else
                {
                    mapping.MappingDirection = MappingDirection.JiraToTfs;
                }

                dbProfile.FieldMappings.Add(mapping);
                context.SaveChanges();

                return mapping;
            }
            catch (Exception e)
            {
                Log.Debug(e.Message, e);
                Log.Error("Mapping for fields [" + jiraField + " <-> " + tfsField + "] cannot be added.");
                throw;
            }
        }

        /// <summary>
        /// The filter is attached as given to the stored profile's collection and inserted on save.
        /// </summary>
        public void AddSynchronizationFilter(SyncProfile profile,  SynchronizationFilter filter)
        {
            using (var context = GetContext())
            {
                SyncProfile dbProfile = GetProfileOrThrowAe(context, profile);

                dbProfile.SynchronizationFilters.Add(filter);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// The filter is matched by Id and its values are merged into the stored one. If no stored
        /// filter has that Id, nothing is changed and no error is raised.
        /// </summary>
        public void UpdateSynchronizationFilter(SyncProfile profile, SynchronizationFilter newFilter)
        {
            using (var context = GetContext())
            {
                SyncProfile dbProfile = GetProfileOrThrowAe(context, profile);

                SynchronizationFilter matchingFilter = dbProfile.SynchronizationFilters.FirstOrDefault(filter => filter.Id == newFilter.Id);
                if (matchingFilter != null)
                {
                    matchingFilter.Merge(newFilter);
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Filter types other than Jira and Tfs leave both matching settings unchanged.
        /// </summary>
        public void UpdateSynchronizationFilterMatching(SyncProfile profile, FilterMatching filterMatching, FilterType filterType)
        {
            using (var context = GetContext())
            {
                SyncProfile dbProfile = GetProfileOrThrowAe(context, profile);

                if (filterType.Equals(FilterType.Jira))
                {
                    dbProfile.JiraFilterMatching = filterMatching;
                } 
                else if (filterType.Equals(FilterType.Tfs))
                {
                    dbProfile.TfsFilterMatching = filterMatching;
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Removes the first filter with filterId and returns the stored profile right after
        /// saving; the loop never gets past its first match. Throws ArgumentException when no
        /// filter has that id.
        /// </summary>
        public SyncProfile RemoveSynchronizationFilter(SyncProfile profile, int filterId)
        {
            using (var context = GetContext())
            {
                SyncProfile dbProfile = GetProfileOrThrowAe(context, profile);

                foreach (var filter in dbProfile.SynchronizationFilters.Where(filter => filter.Id == filterId))
                {
                    context.SynchronizationFilters.Remove(filter);
                    dbProfile.SynchronizationFilters.Remove(filter);
                    context.SaveChanges();
                    return dbProfile;
                }

                throw new ArgumentException("No such filter exists");
            }
        }

        /// <summary>
        /// jiraFields is keyed by Jira field id, and tfsFields is searched by pair Key for the TFS
        /// reference name. Returns null without touching the database when either field is missing.
        /// </summary>
        public FieldMapping AddMappingIfFieldsExist(SyncProfile profile, string jiraField, string tfsField, Dictionary<string, JiraFieldMeta> jiraFields, List<KeyValuePair<string, string>> tfsFields, CancellationToken cancellationToken)
        {
            if (jiraFields.ContainsKey(jiraField) && tfsFields.Exists(pair => pair.Key.Equals(tfsField)))
            {
                return AddMapping(profile, jiraField, tfsField, cancellationToken);
            }
            return null;
        }

        /// <summary>
        /// Deletes the mapping's value mappings first and then the mapping itself, all in one save,
        /// and reports the unmapped pair to analytics. Like RemoveSynchronizationFilter, it acts on
        /// the first match only, and throws ArgumentException when the id is unknown.
        /// </summary>
        public SyncProfile RemoveMapping(SyncProfile profile, int mappingId)
        {
            using (var context = GetContext())
            {
                SyncProfile dbProfile = GetProfileOrThrowAe(context, profile);

                foreach (var mapping in dbProfile.FieldMappings.Where(mapping => mapping.Id == mappingId))
                {
                    DeleteValueMappings(context, mapping);

                    context.FieldMappings.Remove(mapping);
                    dbProfile.FieldMappings.Remove(mapping);
                    context.SaveChanges();
                    
                    ProfileConfigurationAnalyticsService.FieldsUnmapped(String.Format("{0} - {1}", mapping.JiraField, mapping.TfsField));
                    return dbProfile;
                }

                throw new ArgumentException("No such mapping exists");
            }
        }

        public void RemoveAllMappings(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                SyncProfile dbProfile = GetProfileOrThrowAe(context, profile);

                // Removes every field mapping and its value mappings, with one SaveChanges at the
                // end, so either all removals are stored or none.
                foreach (var mapping in dbProfile.FieldMappings.ToArray()) //ToArray will create a copy to avoid any problem related to the collection being modified while being iterated
                {
                    DeleteValueMappings(context, mapping);

                    context.FieldMappings.Remove(mapping);
                    dbProfile.FieldMappings.Remove(mapping);
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Unless allowDuplicates is true, a value already used on either side throws
        /// ArgumentException. Afterwards the group of value mappings sharing the new Jira or TFS
        /// value, including the new one, gets its default fixed by
        /// setDefaultValueInMergedValueMappings. For example, with Bug→Bug stored, adding
        /// Defect→Bug with duplicates allowed makes a group of two with no default, so the first
        /// one in the collection's order becomes the default. Without duplicates the group holds
        /// only the new mapping, and its flag is cleared.
        /// </summary>
        public ValueMapping AddValueMappingToMapping(SynchronizerDbContext context, SyncProfile profile, FieldMapping fieldMapping, string jiraValue, string tfsValue,  bool allowDuplicates = false)
        {
            var dbProfile = GetProfileOrThrowAe(context, profile);
            var dbMapping = GetMappingOrThrowAe(dbProfile, fieldMapping);

            if (!allowDuplicates && dbMapping.ValueMappings.Where(vm => vm.JiraValue.Equals(jiraValue) || vm.TfsValue.Equals(tfsValue)).FirstOrDefault() != null)
                throw new ArgumentException("Value exists for this mapping");

            var valueMapping = new ValueMapping()
            {
                JiraValue = jiraValue,
                TfsValue  = tfsValue
            };
            dbMapping.ValueMappings.Add(valueMapping);
            IEnumerable<ValueMapping> mergedValueMappings =
                dbMapping.ValueMappings.Where(vmapping => vmapping.JiraValue.Equals(jiraValue) || vmapping.TfsValue.Equals(tfsValue));

            setDefaultValueInMergedValueMappings(mergedValueMappings);
            context.SaveChanges();

            return valueMapping;
        }

        /// <summary>
        /// Same as the overload above, inside a context opened and disposed here.
        /// </summary>
        public ValueMapping AddValueMappingToMapping(SyncProfile profile, FieldMapping fieldMapping, string jiraValue, string tfsValue, bool allowDuplicates = false)
        {
            using (var context = GetContext())
            {
                return AddValueMappingToMapping(context, profile, fieldMapping, jiraValue, tfsValue, allowDuplicates);
            }
        }

        /// <summary>
        /// Adds the pair only when both values are among the allowed values, otherwise returns
        /// null. Duplicates are not allowed, so a value already mapped on either side still throws.
        /// </summary>
        private ValueMapping AddValueMappingToMappingIfValuesExist(SyncProfile profile, FieldMapping fieldMapping, string jiraValue, string tfsValue, IList<ValueWithLabel> jiraAllowedValues, IList<ValueWithLabel> tfsAllowedValues)
        {
            if (jiraAllowedValues.Contains(jiraValue) && tfsAllowedValues.Contains(tfsValue))
            {
                return AddValueMappingToMapping(profile, fieldMapping, jiraValue, tfsValue);
            }
            return null;
        }

        /// <summary>
        /// Keeps the rule that a group of two or more value mappings sharing a value has a default,
        /// and that a single mapping has none. An empty group is left alone. A group that already
        /// has a default keeps it, even if several are flagged.
        /// </summary>
        private void setDefaultValueInMergedValueMappings(IEnumerable<ValueMapping> mergedValueMappings)
        {
            if (mergedValueMappings.Count() > 1)
            {
                // if we are about to merge value mappings, and no default value mapping is set, set one to the first value mapping of the group (most likely the one being created)
                if (mergedValueMappings.All(vmapping => !vmapping.IsDefault))
                {
                    mergedValueMappings.First().IsDefault = true;
                }
            }
            else
            {
                // if we are not about to merge value mappings, we are sure no default value is required for this group
                if (mergedValueMappings.Count() == 1)
                {
                    // The All call is used only to run the lambda's assignment. With one element,
                    // that clears its IsDefault flag.
                    mergedValueMappings.All(vmapping => vmapping.IsDefault = false);
                }
            }
        }
        
        /// <summary>
        /// Deletes the value mappings whose ids are listed and remembers their Jira and TFS values.
        /// Remaining value mappings that share any of those values are then treated as one group
        /// for the default fix-up. For example, deleting the default Bug→Bug from {Bug→Bug,
        /// Defect→Bug} leaves Defect→Bug alone in the group, so its flag is cleared. Ids that match
        /// nothing are ignored.
        /// </summary>
        public FieldMapping RemoveValueMappingFromMapping(SyncProfile profile, FieldMapping fieldMapping, int[] ids)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAe(context, profile);
                var dbMapping = GetMappingOrThrowAe(dbProfile, fieldMapping);
                var affectedJiraValues = new List<string>();
                var affectedTfsValues = new List<string>();
                // ToList makes a copy, so removing from ValueMappings inside the loop does not
                // disturb the enumeration.
                foreach (var o in dbMapping.ValueMappings.ToList().Where(vmapping => ids.Contains(vmapping.Id)))
                {
                    affectedJiraValues.Add(o.JiraValue);
                    affectedTfsValues.Add(o.TfsValue);

                    context.ValueMappings.Remove(o);
                    dbMapping.ValueMappings.Remove(o);
                }

                var mergedValueMappings =
                    dbMapping.ValueMappings.Where(vmapping => affectedJiraValues.Contains(vmapping.JiraValue) || affectedTfsValues.Contains(vmapping.TfsValue));

                setDefaultValueInMergedValueMappings(mergedValueMappings);
               
                context.SaveChanges();
                return dbMapping;
            }
        }

        /// <summary>
        /// Clears IsDefault on every value mapping sharing the chosen one's Jira or TFS value, then
        /// sets it on the chosen one. First throws InvalidOperationException when no value mapping
        /// has valueMappingId.
        /// </summary>
        public FieldMapping SetDefaultValueMapping(SyncProfile profile, FieldMapping fieldMapping, int valueMappingId)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAe(context, profile);
                var dbMapping = GetMappingOrThrowAe(dbProfile, fieldMapping);

                var newDefaultValueMapping = dbMapping.ValueMappings.First(vmapping => vmapping.Id == valueMappingId);   
                foreach (var mergedMappings in dbMapping.ValueMappings.Where(vmapping => vmapping.JiraValue.Equals(newDefaultValueMapping.JiraValue) || vmapping.TfsValue.Equals(newDefaultValueMapping.TfsValue)))
                {
                    mergedMappings.IsDefault = false;
                }
                newDefaultValueMapping.IsDefault = true;      
                
                context.SaveChanges();
                return dbMapping;
            }
        }


        /// <summary>
        /// Stores the mode number as given, with no check on its range.
        /// </summary>
        public void SetMappingMode(SyncProfile profile, FieldMapping fieldMapping, int mode)
        {
            using (var context = GetContext())
            {
                var profileDB = GetProfileOrThrowAe(context, profile);
                var mappingDB = GetMappingOrThrowAe(profileDB, fieldMapping);
                mappingDB.MappingMode = mode;

                context.SaveChanges();
            }
        }

        /// <summary>
        /// An empty string is stored as null, so clearing the field in a form removes the default.
        /// </summary>
        public void SetMappingJiraDefault(SyncProfile profile, FieldMapping fieldMapping, string value)
        {
            using (var context = GetContext())
            {
                var profileDB = GetProfileOrThrowAe(context, profile);
                var mappingDB = GetMappingOrThrowAe(profileDB, fieldMapping);
                mappingDB.JiraDefaultValue = string.IsNullOrEmpty(value) ? null : value;

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Changes nothing when the value is not among allowedValues.
        /// </summary>
        private void SetMappingJiraDefaultIfValueExists(SyncProfile profile, FieldMapping fieldMapping, string value, ICollection<ValueWithLabel> allowedValues)
        {
            if (allowedValues.Contains(value))
            {
                SetMappingJiraDefault(profile, fieldMapping, value);
            }
        }

        /// <summary>
        /// As with the Jira default, an empty string is stored as null.
        /// </summary>
        public void SetMappingTfsDefault(SyncProfile profile, FieldMapping fieldMapping, string value)
        {
            using (var context = GetContext())
            {
                var profileDB = GetProfileOrThrowAe(context, profile);
                var mappingDB = GetMappingOrThrowAe(profileDB, fieldMapping);
                mappingDB.TfsDefaultValue = string.IsNullOrEmpty(value) ? null : value;

                context.SaveChanges();
            }
        }

        private void SetMappingTfsDefaultIfValueExists(SyncProfile profile, FieldMapping fieldMapping, string value, ICollection<ValueWithLabel> allowedValues)
        {
            if (allowedValues.Contains(value))
            {
                SetMappingTfsDefault(profile, fieldMapping, value);
            }
        }

        /// <summary>
        /// Stores the direction value as given; any flag bits set by CreateFieldMapping are
        /// replaced.
        /// </summary>
        public void SetMappingDirection(SyncProfile profile, FieldMapping fieldMapping, int direction)
        {
            using (var context = GetContext())
            {
                var profileDB = GetProfileOrThrowAe(context, profile);
                var mappingDB = GetMappingOrThrowAe(profileDB, fieldMapping);

                mappingDB.MappingDirection = direction;

                context.SaveChanges();
            }
        }

        /// <summary>
        /// true stores ";" and false stores ", " as the TFS list separator.
        /// </summary>
        public void SetTfsListSeparator(SyncProfile profile, FieldMapping fieldMapping, bool useCustomSeparator)
        {
            using (var context = GetContext())
            {
                var profileDB = GetProfileOrThrowAe(context, profile);
                var mappingDB = GetMappingOrThrowAe(profileDB, fieldMapping);

                if (useCustomSeparator)
                {
                    mappingDB.TfsListSeparator = ";";
                }
                else
                {
                    mappingDB.TfsListSeparator = ", ";
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Both field names are checked before any database work: the Jira name against the cached
        /// Jira field metadata, and the TFS name against the project's full TFS field list. A
        /// missing field throws and leaves the mapping unchanged. Only the two field names change;
        /// the mapping's types, mode, direction and value mappings are kept as they are.
        /// </summary>
        public void UpdateMappingFields(SyncProfile profile, FieldMapping fieldMapping, string jiraFieldName, 
            string tfsFieldName, CancellationToken cancellationToken)
        {
            JiraService.GetCachedFieldsMetadata(profile).TryGetValue(jiraFieldName, out JiraFieldMeta jiraFieldMeta);
            var synchronizationProfile = new SynchronizationProfile(profile);
            var tfsFields = TfsFieldsSourceFactory
                .CreateFieldsSource(synchronizationProfile.TfsCredentials)
                .GetAllFields(profile.TfsProject, cancellationToken)
                .ToList()
                .Exists(field => field.Key == tfsFieldName);

            if (jiraFieldMeta == null)
                throw new Exception($"Could not find JIRA field: {jiraFieldName}");

            if (!tfsFields)
                throw new Exception($"Could not find TFS field: {tfsFieldName}");

            using (var context = GetContext())
            {
                var profileDB = GetProfileOrThrowAe(context, profile);
                var mappingDB = GetMappingOrThrowAe(profileDB, fieldMapping);

                mappingDB.JiraField = jiraFieldName;
                mappingDB.TfsField = tfsFieldName;

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Copies the passed profile's values onto the stored one found by Guid. The user mappings
        /// configuration check runs on the stored profile after the copy, so its new id is written
        /// in the same save. An unknown Guid throws ArgumentException.
        /// </summary>
        public void Save(SyncProfile prof)
        {
            using (var context = GetContext())
            {
                SyncProfile profile = GetInternal(context, prof.Guid);

                if (profile == null)
                {
                    throw new ArgumentException("No such profile");
                }

                profile.CopyFrom(prof);

                CreateUserMappingsConfigurationIfNeeded(profile);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Copies a stored profile under a new Guid and name, with both scan dates set to now and
        /// its initial sync fields reset. The copy gets its own field mappings with their value
        /// mappings, its own filters and the same items linking configuration. If the source has a
        /// user mappings configuration, a copy is made and then its user mappings are cloned. Those
        /// repository saves happen before the new profile itself is inserted, so they stay stored
        /// even if the final save fails.
        /// </summary>
        public SyncProfile CreateNewSyncProfileBasedOnExisting(SyncProfile syncProfile, string newSyncProfileName, bool enableNewSyncProfile)
        {
            using (var context = GetContext())
            {
                var baseSyncProfile = GetProfileOrThrowAe(context, syncProfile);

                var newSyncProfile = new SyncProfile(Guid.NewGuid(), baseSyncProfile)
                {
                    LastSuccessfulScan = DateTime.Now,
                    LastAttemptedScan = DateTime.Now,
                    Name = newSyncProfileName,
                    State = enableNewSyncProfile ? SyncProfileState.Enabled : SyncProfileState.Disabled
                };
                newSyncProfile.InitInitialSyncFields();
                foreach (var baseProfileFieldMapping in baseSyncProfile.FieldMappings)
                {
                    var fieldMapping = new FieldMapping(0, baseProfileFieldMapping);
                    foreach (var baseFieldMappingValueMapping in baseProfileFieldMapping.ValueMappings)
                    {
                        fieldMapping.ValueMappings.Add(new ValueMapping(0, baseFieldMappingValueMapping));
                    }

                    newSyncProfile.FieldMappings.Add(fieldMapping);
                }

                foreach (var baseProfileSynchronizationFilter in baseSyncProfile.SynchronizationFilters)
                {
                    // The new filter starts empty and takes its values through Merge, so it is a
                    // separate row from the source filter.
                    var synchronizationFilter = new SynchronizationFilter();
                    synchronizationFilter.Merge(baseProfileSynchronizationFilter);
                    newSyncProfile.SynchronizationFilters.Add(synchronizationFilter);
                }

                ItemsLinkingConfigurationService.CopyItemsLinkingConfiguration(baseSyncProfile, newSyncProfile);

                if (baseSyncProfile.UserMappingsConfigurationId != null)
                {
                    CloneUserMappingConfiguration(baseSyncProfile, newSyncProfile);
                    // The casts are safe here because CloneUserMappingConfiguration has just set
                    // the new id, and the base id was checked above.
                    CloneUserMappingsIfNeed(
                        (int) baseSyncProfile.UserMappingsConfigurationId,
                        (int) newSyncProfile.UserMappingsConfigurationId);
                }

                context.Profiles.Add(newSyncProfile);
                context.SaveChanges();
                return newSyncProfile;
            }
        }

        /// <summary>
        /// Makes a separate configuration copied from the base one and named after the new profile.
        /// Its saved id is written onto the new profile.
        /// </summary>
        private void CloneUserMappingConfiguration(SyncProfile baseSyncProfile, SyncProfile newSyncProfile)
        {
            var userMappingsConfigurationRepository = new UserMappingsConfigurationRepository();

            var baseConfig = userMappingsConfigurationRepository.GetById(Convert.ToInt32(baseSyncProfile.UserMappingsConfigurationId));

            var newConfig = new UserMappingsConfiguration();
            newConfig.UpdateWithOtherConfiguration(baseConfig);
            newConfig.Name = newSyncProfile.Name;

            newSyncProfile.UserMappingsConfigurationId = userMappingsConfigurationRepository.Save(newConfig).Id;
        }

        /// <summary>
        /// Copies each user mapping of the base configuration into the new configuration. Nothing
        /// is done when the base configuration has no mappings.
        /// </summary>
        private void CloneUserMappingsIfNeed(int baseConfigurationId, int newConfigurationId)
        {
            var userMappingRepository = new UserMappingRepository();
            if(userMappingRepository.HasAnyMapping(baseConfigurationId))
            {
                var userMappingsConfigurationRepository = new UserMappingsConfigurationRepository();

                var newConfig = userMappingsConfigurationRepository.GetById(newConfigurationId);
                foreach (var userMapping in userMappingRepository.GetAll(baseConfigurationId))
                {
                    var newUserMapping = new UserMapping()
                    {
                        UserMappingsConfiguration = newConfig
                    };
                    userMappingRepository.Save(newConfigurationId, newUserMapping.UpdateFromOtherMapping(userMapping));
                }
            }
        }

        /// <summary>
        /// Shared pattern for simple edits: load the stored profile, let the delegate change it,
        /// then save. An unknown Guid throws before the delegate runs.
        /// </summary>
        private void ModifyProfile(SyncProfile profile, ModifySyncProfileDelegate modifySyncProfileDelegate)
        {
            using (var context = GetContext())
            {
                var prof = GetProfileOrThrowAe(context, profile);
                modifySyncProfileDelegate(prof);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// After the row is deleted, the Jira sprint cache and the field metadata cache for this
        /// profile are dropped, so a profile created later does not see stale entries.
        /// </summary>
        public void Delete(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                var dbProfile = GetProfileOrThrowAe(context, profile);

                context.Profiles.Remove(dbProfile);
                context.SaveChanges();

                Log.Info("Deleted profile \"" + dbProfile.Name + "\"");

                JiraService.JiraSprintsService.InvalidateCache(profile);
                JiraService.ClearFieldsMetadataCache(profile);
            }
        }

        /// <summary>
        /// The log line is written inside the delegate, before the save. A disabled profile also
        /// has its cached Jira field metadata dropped.
        /// </summary>
        public void SetEnabled(SyncProfile profile, bool enabled)
        {
            ModifyProfile(profile, (prof =>
            {
                prof.State = enabled ? SyncProfileState.Enabled : SyncProfileState.Disabled;
                Log.Info((enabled ? "Enabled" : "Disabled") + " profile \"" + prof.Name + "\"");
            }));

            if (!enabled)
            {
                JiraService.ClearFieldsMetadataCache(profile);
            }
        }

        /// <summary>
        /// The attempted date is always updated; the successful date only when wasSuccessful is
        /// true, so after a failed run LastSuccessfulScan keeps the last good time.
        /// </summary>
        public void UpdateLastScanDates(SyncProfile profile, DateTime lastAttemptedScanDate, bool wasSuccessful)
        {
            ModifyProfile(profile, (prof =>
            {
                prof.LastAttemptedScan = lastAttemptedScanDate;
                if (wasSuccessful)
                {
                    prof.LastSuccessfulScan = lastAttemptedScanDate;
                }
            }));
        }

        /// <summary>
        /// Builds the error from the issue, work item and exception, then stores it on the profile
        /// through ModifyProfile.
        /// </summary>
        private void SaveSynchronizationError(SyncProfile profile, JToken issue, IItem workItem, SynchronizationException exception)
        {
            var synchronizationError = new SynchronizationError(issue, workItem, exception);
            ModifyProfile(profile, (prof => SaveSynchronizationError(prof, synchronizationError)));
        }

        /// <summary>
        /// Keeps one error per issue and work item pair: if an error already exists for the pair it
        /// is merged with the new one, otherwise the new one is added.
        /// </summary>
        private static void SaveSynchronizationError(SyncProfile profile, SynchronizationError synchronizationError)
        {
            SynchronizationError err = profile.GetLastSynchronizationErrorFor(synchronizationError.JiraIssueKey, synchronizationError.TfsWorkItemId);
            if (err != null)
            {
                err.Merge(synchronizationError);
            }
            else
            {
                profile.SynchronizationErrors.Add(synchronizationError);
            }

            Log.Debug($"Saving synchronization error for JIRA issue / TFS work item pair {synchronizationError.JiraIssueKey}, {synchronizationError.TfsWorkItemId}");
        }

        /// <summary>
        /// Removes errors that match either the issue key or the work item id, so an error recorded
        /// with only one side known is also cleared.
        /// </summary>
        public void RemoveSynchronizationError(SyncProfile profile, string issueKey, string workItemId)
        {
            using (var context = GetContext())
            {
                SyncProfile dbProfile = GetProfileOrThrowAe(context, profile);

                // The list copy lets the errors be removed from the context while looping.
                foreach(var e in dbProfile.SynchronizationErrors.Where(e => e.JiraIssueKey == issueKey || e.TfsWorkItemId == workItemId).ToList())
                {
                    context.SynchronizationErrors.Remove(e);
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// Removes every recorded error of the profile in one save.
        /// </summary>
        public void RemoveSynchronizationErrors(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                SyncProfile dbProfile = GetProfileOrThrowAe(context, profile);

                foreach (var e in dbProfile.SynchronizationErrors.ToList())
                {
                    context.SynchronizationErrors.Remove(e);
                }

                context.SaveChanges();
            }
        }

        /// <summary>
        /// True when either the issue or the work item is marked for forced synchronization of this
        /// profile.
        /// </summary>
        public bool IsMarkedForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId)
        {
            return SynchronizationService.IsIssueMarkedForForcedSynchronization(profile.Guid, issueKey) || SynchronizationService.IsWorkItemMarkedForForcedSynchronization(profile.Guid, workItemId);
        }

        /// <summary>
        /// The cached TFS identities for the profile's collection are pruned before marking. The
        /// profile lookup only checks that the profile is stored and throws ArgumentException
        /// otherwise. A null issue key or work item id is skipped.
        /// </summary>
        public void MarkForForcedSynchronization(SyncProfile profile, string issueKey, string workItemId)
        {
            using (var context = GetContext())
            {
                TfsIdentityCaster.Cache.prune(profile.TfsCollection, null);
                var p = GetProfileOrThrowAe(context, profile);
                if (issueKey != null) SynchronizationService.MarkIssueForForcedSynchronization(p.Guid, issueKey);
                if (workItemId != null) SynchronizationService.MarkWorkItemForForcedSynchronization(p.Guid, workItemId);
            }
        }

        /// <summary>
        /// Marks, for forced synchronization, each issue key and work item id found in the
        /// profile's recorded errors, skipping null sides; the errors themselves are kept.
        /// </summary>
        public void MarkAllForForcedSynchronization(SyncProfile profile)
        {
            using (var context = GetContext())
            {
                var p = GetProfileOrThrowAe(context, profile);

                foreach (var synchronizationError in p.SynchronizationErrors.ToList())
                {
                    if (synchronizationError.JiraIssueKey != null) SynchronizationService.MarkIssueForForcedSynchronization(p.Guid, synchronizationError.JiraIssueKey);
                    if (synchronizationError.TfsWorkItemId != null) SynchronizationService.MarkWorkItemForForcedSynchronization(p.Guid, synchronizationError.TfsWorkItemId);
                }
            }
        }

        /// <summary>
        /// Every edit goes through this lookup, so an unknown Guid always ends in
        /// ArgumentException("No such profile") instead of a null reference.
        /// </summary>
        private static SyncProfile GetProfileOrThrowAe(SynchronizerDbContext context, SyncProfile profile)
        {
            var dbProfile = GetInternal(context, profile.Guid);

            if (dbProfile == null)
            {
                throw new ArgumentException("No such profile");
            }

            return dbProfile;
        }

        /// <summary>
        /// Finds the mapping by Id within the stored profile's mappings; the rest of the passed
        /// mapping is not read.
        /// </summary>
        private static FieldMapping GetMappingOrThrowAe(SyncProfile prof, FieldMapping fieldMapping)
        {
            var dbMapping = prof.FieldMappings.Where(m => m.Id == fieldMapping.Id).FirstOrDefault();

            if (dbMapping == null)
            {
                throw new ArgumentException("No such mapping");
            }

            return dbMapping;
        }

        /// <summary>
        /// Deletes each value mapping row through the context and then empties the collection. The
        /// list copy keeps the loop valid while rows are removed.
        /// </summary>
        private static void DeleteValueMappings(SynchronizerDbContext context, FieldMapping mapping)
        {
            foreach (var valueMapping in mapping.ValueMappings.ToList())
            {
                context.ValueMappings.Remove(valueMapping);
            }

            mapping.ValueMappings.Clear();
        }

        /// <summary>
        /// Fills in whichever side is missing before saving. With only work item 42 known, the work
        /// item is fetched and the Jira key is read from it. With only an issue key known, the
        /// issue is fetched and the work item id is read from its TFS custom field, when that field
        /// holds a non-null value. Whatever was not fetched yet is then fetched, reusing earlier
        /// results. The flags decide whether a synchronization, an error, or both are stored. With
        /// neither key nor id, nothing is fetched or stored.
        /// </summary>
        public async Task SaveSynchronizationOrError(Tfs4jira2.Synchronization.SynchronizationContext context, string issueKey, int? workItemId, SynchronizationException exception, SaveSynchronizationFlags flags, CancellationToken cancellationToken)
        {
            Log.Debug($"Saving synchronization or error in profile '{context.SynchronizationProfile.Name}' for issue {issueKey} and work item {workItemId}");

            if (issueKey == null && workItemId == null)
            {
                return;
            }
            
            var itemsSource = context.TfsConnector.GetItemsSource();
            IItem workItem = null;
            JToken issue = null;

            if(issueKey == null)
            {
                workItem = await itemsSource.GetItem(workItemId.GetValueOrDefault(), cancellationToken).ConfigureAwait(false);
                if (workItem != null)
                {
                    // IfSome sets issueKey only when the caster finds a key; otherwise it stays
                    // null and no issue is fetched below.
                    tfsSynchronizedIssueCaster.GetJiraIssueKeyFromWorkItem(workItem, context.SyncProfile).IfSome(key => { issueKey = key; });
                }
            }
            else if(workItemId == null)
            {
                issue = JiraService.GetIssue(issueKey, context.SyncProfile);
                if (issue != null)
                {
                    var fieldValue = issue["fields"][context.SynchronizationProfile.JiraTfsCustomFieldId];
                    if (fieldValue != null && fieldValue.Type != JTokenType.Null)
                    {
                        workItemId = fieldValue.Value<int>();
                    }
                }
            }

            issue = issue ?? (string.IsNullOrEmpty(issueKey) ? null : JiraService.GetIssue(issueKey, context.SyncProfile));
            workItem = workItem ?? (workItemId == null ? null : await itemsSource.GetItem(workItemId.GetValueOrDefault(), cancellationToken).ConfigureAwait(false));

            if (flags.HasFlag(SaveSynchronizationFlags.SaveSynchronization))
            {
                SaveSynchronization(context.SyncProfile, issue, workItem);
            }

            if(flags.HasFlag(SaveSynchronizationFlags.SaveError))
            {
                SaveSynchronizationError(context.SyncProfile, issue, workItem, exception);
            }
        }

        /// <summary>
        /// A synchronization is recorded only when both the issue and the work item are known;
        /// otherwise this returns without saving. It stores the issue key, the work item id in
        /// invariant culture, the current time, the issue's updated time and the work item
        /// revision.
        /// </summary>
        private static void SaveSynchronization(SyncProfile profile, JToken issue, IItem workItem)
        {
            if (issue == null || workItem == null)
            {
                return;
            }

            var synchronization = new Synchronization(issue["key"].Value<string>(), workItem.Id.ToString(CultureInfo.InvariantCulture),
                DateTime.Now, issue["fields"]["updated"].Value<DateTime>(), workItem.Revision);

            SaveSynchronization(profile, synchronization);
        }

        /// <summary>
        /// Opens its own context, because the caller's profile may come from another one. If the
        /// pair already has a synchronization it is updated through Merge; otherwise the new record
        /// is linked to the stored profile and inserted.
        /// </summary>
        private static void SaveSynchronization(SyncProfile profile, Synchronization synchronization)
        {
            using (var context = DbContextProvider.GetContext())
            {
                var dbProf = GetProfileOrThrowAe(context, profile);

                Log.Debug($"Get existing synchronization for Jira issue {synchronization.IssueKey} and TFS work item #{synchronization.WorkItemId}");
                var dbSync = dbProf.GetLastSynchronizationFor(context, synchronization.IssueKey, synchronization.WorkItemId);
                if (dbSync != null)
                {
                    Log.Debug("Synchronization record found - updating");
                    dbSync.Merge(synchronization);
                }
                else
                {
                    Log.Debug("Synchronization record not found - adding");
                    synchronization.SyncProfile = dbProf;
                    context.Synchronizations.Add(synchronization);
                }

                Log.Debug($"Saving synchronization {synchronization}");
                context.SaveChanges();
            }
        }

        /// <summary>
        /// True only for the three Jira time tracking field ids.
        /// </summary>
        public static bool IsTimeTrackingField(string field) => field == JiraTimeTrackingEstimatedField || field == JiraTimeTrackingLoggedField || field == JiraTimeTrackingRemainingField;
    }
}
