/*
 * Holds one synchronization profile between a TFS project and a JIRA project as an Entity
 * Framework row: connection settings, sync options, initial-sync progress counters and child
 * collections. Enum views, local-time views and plain-password views are NotMapped properties
 * layered over stored ints, UTC DateTimes and ciphered strings, so only the backing members reach
 * the database. Passwords are encrypted through CryptoService, keyed by the profile Guid in force
 * when they are written or read. CopyFrom, InitInitialSyncFields and InitializeInitialSyncProfile
 * rewrite whole groups of these fields, and Verify checks the connection settings.
 */
using synchronizer.Models.Export;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Linq.Expressions;
using synchronizer.Context;
using synchronizer.Helpers;
using synchronizer.Services;

namespace synchronizer.Domain.Entity
{
    [ExportAs(typeof(ISyncProfileExport))]
    public class SyncProfile : ISyncProfileExport
    {
        public const Boolean isRelease = true;

        /// <summary>
        /// BOTH (3) equals FROM_TFS | FROM_JIRA (1 | 2), so testing either single bit against it
        /// succeeds.
        /// </summary>
        public const int SYNC_DIRECTION_FROM_TFS = 1;
        public const int SYNC_DIRECTION_FROM_JIRA = 2;
        public const int SYNC_DIRECTION_BOTH = 3;

        /// <summary>
        /// Besides being the primary key, this is the key CryptPassword and DecryptPassword hand to
        /// the crypto service, so it must hold its final value before any password setter runs.
        /// </summary>
        [Key]
        public Guid Guid { get; set; }
        [MaxLength(500)]
        public String Name { get; set; }

        // TFS settings
        [MaxLength(2000)]
        public String TfsUrl { get; set; }
        [MaxLength(256)]
        public String TfsUser { get; set; }
        [MaxLength(500)]
        public String TfsDomain { get; set; }
        
        /// <summary>
        /// Maps the column named TfsPassword. The TfsPassword property below is NotMapped and works
        /// only through CipheredTfsPassword, so it neither reads nor writes this value.
        /// </summary>
        [MaxLength(500)]
        [Column("TfsPassword")]
        public String ObsoleteTfsPassword { get; set; }

        [MaxLength(800)]
        public String CipheredTfsPassword { get; set; }

        /// <summary>
        /// Each read decrypts CipheredTfsPassword and each write re-encrypts it, both with the
        /// current Guid. No plaintext is kept on the entity.
        /// </summary>
        [NotMapped]
        public String TfsPassword
        {
            get
            {
                return DecryptPassword(CipheredTfsPassword);
            }
            set
            {
                CipheredTfsPassword = CryptPassword(value);
            }
        }

        [MaxLength(500)]
        public String TfsCollection { get; set; }
        [MaxLength(500)]
        public String TfsProject { get; set; }
        [MaxLength(255)]
        public String TfsJiraCustomFieldName { get; set; }
        [MaxLength(256)]
        public String TfsJiraReporter { get; set; }
        
        // JIRA settings
        [MaxLength(2000)]
        public String JiraUrl { get; set; }
        [MaxLength(256)]
        public String JiraUser { get; set; }

        /// <summary>
        /// Same arrangement as the TFS password: this property keeps the JiraPassword column name,
        /// while the readable JiraPassword below goes through CipheredJiraPassword.
        /// </summary>
        [MaxLength(500)]
        [Column("JiraPassword")]
        public String ObsoleteJiraPassword { get; set; }

        [MaxLength(800)]
        public String CipheredJiraPassword { get; set; }

        /// <summary>
        /// Unlike CustomAdPassword, a null here is passed straight to the crypto service in both
        /// directions rather than kept as null.
        /// </summary>
        [NotMapped]
        public String JiraPassword
        {
            get
            {
                return DecryptPassword(CipheredJiraPassword);
            }
            set
            {
                CipheredJiraPassword = CryptPassword(value);
            }
        }

        [MaxLength(500)]
        public String JiraProject { get; set; }
        [MaxLength(255)]
        public String JiraTfsCustomFieldId { get; set; }
        [MaxLength(40)]
        public String JiraVersion { get; set; }
        [MaxLength(40)]
        public String TfsVersion { get; set; }

        /// <summary>
        /// Set by InitInitialSyncFields but not copied by CopyFrom.
        /// </summary>
        public DateTime LastVersionsCheckTimeUtc { get; set; }

        public bool HostedTfs { get; set; }

        /// <summary>
        /// When true, Verify no longer requires TfsJiraCustomFieldName.
        /// </summary>
        public bool UseTfsHistory { get; set; }

        // Sync settings
        public virtual bool OnDemandJira { get; set; }
        /// <summary>
        /// Set from DateTime.UtcNow when an initial sync starts and read by GetInitialSyncDuration.
        /// It has no local-time wrapper, so it stays in UTC.
        /// </summary>
        public DateTime InitialSyncStartedTime { get; set; }

        /// <summary>
        /// The Column attributes keep the shorter InitSync column names. The local-time wrappers
        /// further down read and write these four values.
        /// </summary>
        [Column("InitSyncTfsToJiraStartTimeUtc")]
        public DateTime InitialSyncTfsToJiraStartTimeUtc { get; set; }

        [Column("InitSyncTfsToJiraFinishTimeUtc")]
        public DateTime InitialSyncTfsToJiraFinishTimeUtc { get; set; }

        [Column("InitSyncJiraToTfsStartTimeUtc")]
        public DateTime InitialSyncJiraToTfsStartTimeUtc { get; set; }

        [Column("InitSyncJiraToTfsFinishTimeUtc")]
        public DateTime InitialSyncJiraToTfsFinishTimeUtc { get; set; }

        /// <summary>
        /// Issue counters belong to the JIRA-to-TFS pass and work-item counters to the TFS-to-JIRA
        /// pass. InitializeInitialSyncProfile zeroes only the group for the chosen direction.
        /// </summary>
        public int InitialSyncIssuesProcessed { get; set; }
        public int InitialSyncIssuesSynchronized { get; set; }
        public int InitialSyncIssuesErrors { get; set; }
        public int InitialSyncIssuesTotal { get; set; }

        public int InitialSyncWorkItemsProcessed { get; set; }

        [Column("InitSyncWorkItemsSynchronized")]
        public int InitialSyncWorkItemsSynchronized { get; set; }
        public int InitialSyncWorkItemsErrors { get; set; }
        public int InitialSyncWorkItemsTotal { get; set; }
        public bool InitialSyncErrorsLimitReached { get; set; }
        /// <summary>
        /// Stored int behind InitialSyncMode. InitInitialSyncFields resets it to 0, whichever
        /// InitialSynchronizationMode member that is.
        /// </summary>
        public Int32 InitialSyncModeInt { get; set; }

        public Int32 InitialSyncStatusInt { get; set; }

        public SynchronizationDirection InitialSyncDirection { get; set; }

        /// <summary>
        /// The cast is unchecked, so a stored int with no matching enum member comes back as that
        /// raw number instead of failing.
        /// </summary>
        [NotMapped]
        public InitialSynchronizationStatus InitialSyncStatus
        {
            get { return (InitialSynchronizationStatus)InitialSyncStatusInt; }
            set { InitialSyncStatusInt = (int) value; }
        }

        public int JiraFilterMatchingInt { get; set; }

        // Custom JIRA Identity
        public bool UseCustomAdUserProperty { get; set; }
        [MaxLength(2000)]
        public String CustomAdHost { get; set; }
        [MaxLength(256)]
        public String CustomAdLogin { get; set; }

        /// <summary>
        /// Still mapped to the CustomAdPassword column so existing rows load; the readable
        /// password goes through CipheredCustomAdPassword.
        /// </summary>
        [MaxLength(500)]
        [Column("CustomAdPassword")]
        public String ObsoleteCustomAdPassword { get; set; }

        [MaxLength(800)]
        public String CipheredCustomAdPassword { get; set; }

        /// <summary>
        /// Encrypted with the profile Guid like TfsPassword, except that null stays null, so a
        /// profile without directory credentials still hands none to the directory.
        /// </summary>
        [NotMapped]
        public String CustomAdPassword
        {
            get
            {
                return CipheredCustomAdPassword == null ? null : DecryptPassword(CipheredCustomAdPassword);
            }
            set
            {
                CipheredCustomAdPassword = value == null ? null : CryptPassword(value);
            }
        }

        [MaxLength(500)]
        public String CustomAdIdentityType { get; set; }

        public int ProfileWizardStep { get; set; }
        public int TfsFilterMatchingInt { get; set; }

        public DateTime LastAttemptedScanUtc { get; set; }

        public DateTime LastSuccessfulScanUtc { get; set; }

        /// <summary>
        /// Verify rejects any value below 1.
        /// </summary>
        public int SyncInterval { get; set; }
        public int StateInt { get; set; }
        public int ErrorhandlingMode { get; set; }
        public int RemoteLinksMappingMode { get; set; }
        public int AttachmentMappingMode { get; set; }
        public int SyncDirection { get; set; }
        public int CommentSyncDirection { get; set; }
        public int SubtaskSyncDirection { get; set; }

        [MaxLength(500)]
        public String TfsLinkTypeForSubtasks { get; set; }
        
        /// <summary>
        /// Returns the TfsField of the first mapping flagged IsIssueTypeMapping, otherwise
        /// "System.WorkItemType". With no such mapping, HasDefaultTfsWorkItemTypeField is true; a
        /// mapping that names System.WorkItemType also makes it true.
        /// </summary>
        [NotMapped]
        public String TfsWorkItemTypeField
        {
            get
            {
                var mapping = FieldMappings.FirstOrDefault(fieldMapping => fieldMapping.IsIssueTypeMapping);
                if (mapping == null)
                {
                    return "System.WorkItemType";
                }
                return mapping.TfsField;
            }
        }
        /*New migration code-first model from here*/
        public bool HierarchySyncIsOn { get; set; }
        public bool HierarchyUseEpicLinks { get; set; }
        public int HierarchyJiraLinkType { get; set; }
        public bool HierarchyJiraLinkIsInverted { get; set; }

        /// <summary>
        /// The navigation and the nullable id share the UserMappingsConfiguration_Id column, so a
        /// profile may have no user-mappings configuration.
        /// </summary>
        [ForeignKey("UserMappingsConfigurationId")]
        public UserMappingsConfiguration UserMappingsConfiguration { get; set; }

        [Column("UserMappingsConfiguration_Id")]
        public int? UserMappingsConfigurationId { get; set; }

        /*New migration code-first fini here*/

        [NotMapped]
        public DateTime InitialSyncTfsToJiraStartTime
        {
            // The getter converts the stored UTC value to local time and the setter converts back.
            // ToLocalTime treats a Kind Unspecified value, as loaded from the database, as UTC,
            // and ToUniversalTime treats an Unspecified value as local.
            get { return InitialSyncTfsToJiraStartTimeUtc.ToLocalTime(); }
            set { InitialSyncTfsToJiraStartTimeUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public DateTime InitialSyncTfsToJiraFinishTime
        {
            get { return InitialSyncTfsToJiraFinishTimeUtc.ToLocalTime(); }
            set { InitialSyncTfsToJiraFinishTimeUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public DateTime InitialSyncJiraToTfsStartTime
        {
            get { return InitialSyncJiraToTfsStartTimeUtc.ToLocalTime(); }
            set { InitialSyncJiraToTfsStartTimeUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public DateTime InitialSyncJiraToTfsFinishTime
        {
            get { return InitialSyncJiraToTfsFinishTimeUtc.ToLocalTime(); }
            set { InitialSyncJiraToTfsFinishTimeUtc = value.ToUniversalTime(); }
        }

        [NotMapped]
        public InitialSynchronizationMode InitialSyncMode
        {
            get { return (InitialSynchronizationMode) InitialSyncModeInt; }
            set { InitialSyncModeInt = (int) value; }
        }

        [NotMapped]
        public FilterMatching JiraFilterMatching
        {
            get { return (FilterMatching) JiraFilterMatchingInt; }
            set { JiraFilterMatchingInt = ((int) value); }
        }

        [NotMapped]
        public FilterMatching TfsFilterMatching
        {
            get { return (FilterMatching) TfsFilterMatchingInt; }
            set { TfsFilterMatchingInt = ((int) value); }
        }

        [NotMapped]
        public DateTime LastAttemptedScan
        {
            get { return LastAttemptedScanUtc.ToLocalTime(); }
            set
            {
                LastAttemptedScanUtc = value.ToUniversalTime();
            }
        }
        [NotMapped]
        public DateTime LastSuccessfulScan
        {
            get { return LastSuccessfulScanUtc.ToLocalTime(); }
            set
            {
                LastSuccessfulScanUtc = value.ToUniversalTime();
            }
        }

        /// <summary>
        /// Backed by StateInt with an unchecked cast, like the other enum wrappers.
        /// </summary>
        [NotMapped]
        public SyncProfileState State
        {
            get
            {
                return ((SyncProfileState) StateInt);
            }
            set
            {
                StateInt = (int)value;
            }
        }

        /// <summary>
        /// The constructors create FieldMappings, SynchronizationErrors and SynchronizationFilters
        /// empty. Virtual lets Entity Framework lazy-load these through proxies.
        /// </summary>
        public virtual List<FieldMapping> FieldMappings { get; set; }

        public virtual List<SynchronizationError> SynchronizationErrors { get; set; }

        public virtual List<SynchronizationFilter> SynchronizationFilters { get; set; }

        public virtual List<ItemsLinkingConfiguration> ItemsLinkingConfigurations { get; set; }

        public virtual List<KnownItemsLink> KnownItemsLinks { get; set; }

        /// <summary>
        /// True only for RunningRemovePhase and RunningCreatePhase. After StopInitialSync sets
        /// StoppedManual, it reads false.
        /// </summary>
        [NotMapped]
        public bool IsInitialSyncInProgress
        {
            get
            {
                return InitialSyncStatus == InitialSynchronizationStatus.RunningRemovePhase ||
                       InitialSyncStatus == InitialSynchronizationStatus.RunningCreatePhase;
            }
        }

        [NotMapped]
        public bool HasDefaultTfsWorkItemTypeField => this.TfsWorkItemTypeField == "System.WorkItemType";

        /// <summary>
        /// The property setters do the work here. InitInitialSyncFields stores its defaults through
        /// the local-time wrappers, and both scan times start at the current moment, stored as UTC.
        /// </summary>
        public SyncProfile()
        {
            this.FieldMappings = new List<FieldMapping>();
            this.SynchronizationErrors = new List<SynchronizationError>();
            this.SynchronizationFilters = new List<SynchronizationFilter>();
            this.InitInitialSyncFields();
            this.LastSuccessfulScan = DateTime.Now;
            this.LastAttemptedScan = DateTime.Now;
            this.HierarchyUseEpicLinks = true;
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so Guid is assigned after the defaults.
        /// No password has been set yet, so nothing is encrypted under the earlier empty Guid.
        /// </summary>
        public SyncProfile(Guid guid) : this()
        {
            Guid = guid;
        }

        /// <summary>
        /// Does not chain to this(). It creates the same three collections, skips
        /// InitInitialSyncFields and the scan defaults, and lets CopyFrom fill the fields under the
        /// new Guid. Members CopyFrom does not assign, such as LastVersionsCheckTimeUtc and
        /// HierarchyJiraLinkIsInverted, keep their CLR defaults.
        /// </summary>
        public SyncProfile(Guid guid, SyncProfile that)
        {
            this.FieldMappings = new List<FieldMapping>();
            this.SynchronizationErrors = new List<SynchronizationError>();
            this.SynchronizationFilters = new List<SynchronizationFilter>();
            CopyFrom(guid, that);
        }

        /// <summary>
        /// Built once through SyncProfile(Guid) with Guid.Empty, so it carries the same defaults as
        /// a newly created profile.
        /// </summary>
        public static readonly SyncProfile Empty = new SyncProfile(global::System.Guid.Empty);

        public void CopyFrom(SyncProfile that)
        {
            // Keeps the source's Guid, so the passwords are re-encrypted under the same key they
            // came from.
            CopyFrom(that.Guid, that);
        }

        public void CopyFrom(Guid guid, SyncProfile that)
        {
            // Guid must be assigned first. Each password line below decrypts with the source's
            // Guid and encrypts with this one, so copying into a different Guid yields ciphertext
            // keyed to the new Guid.
            Guid = guid;
            Name = that.Name;

            TfsUrl = that.TfsUrl;
            TfsUser = that.TfsUser;
            TfsDomain = that.TfsDomain;
            TfsPassword = that.TfsPassword;
            TfsCollection = that.TfsCollection;
            TfsProject = that.TfsProject;
            TfsJiraCustomFieldName = that.TfsJiraCustomFieldName;
            TfsJiraReporter = that.TfsJiraReporter;
            
            JiraUrl = that.JiraUrl;
            JiraUser = that.JiraUser;
            JiraPassword = that.JiraPassword;
            JiraProject = that.JiraProject;
            JiraTfsCustomFieldId = that.JiraTfsCustomFieldId;
            JiraVersion = that.JiraVersion;
            TfsVersion = that.TfsVersion;

            HostedTfs = that.HostedTfs;
            UseTfsHistory = that.UseTfsHistory;

            SyncInterval = that.SyncInterval;
            State = that.State;
            ErrorhandlingMode = that.ErrorhandlingMode;

            // Copied through the local-time wrappers. The UTC to local to UTC round trip stores
            // the same instant in this object's UTC fields, and the four initial-sync times below
            // do the same.
            LastAttemptedScan = that.LastAttemptedScan;
            LastSuccessfulScan = that.LastSuccessfulScan;

            SyncDirection = that.SyncDirection;
            CommentSyncDirection = that.CommentSyncDirection;
            SubtaskSyncDirection = that.SubtaskSyncDirection;

            TfsLinkTypeForSubtasks = that.TfsLinkTypeForSubtasks;

            AttachmentMappingMode = that.AttachmentMappingMode;
            RemoteLinksMappingMode = that.RemoteLinksMappingMode;

            OnDemandJira = that.OnDemandJira;

            InitialSyncStatus = that.InitialSyncStatus;
            InitialSyncStartedTime = that.InitialSyncStartedTime;
            InitialSyncIssuesProcessed = that.InitialSyncIssuesProcessed;
            InitialSyncIssuesSynchronized = that.InitialSyncIssuesSynchronized;
            InitialSyncIssuesTotal = that.InitialSyncIssuesTotal;

            InitialSyncWorkItemsProcessed = that.InitialSyncWorkItemsProcessed;
            InitialSyncWorkItemsSynchronized = that.InitialSyncWorkItemsSynchronized;
            InitialSyncWorkItemsTotal = that.InitialSyncWorkItemsTotal;

            InitialSyncIssuesErrors = that.InitialSyncIssuesErrors;
            InitialSyncWorkItemsErrors = that.InitialSyncWorkItemsErrors;

            InitialSyncTfsToJiraStartTime = that.InitialSyncTfsToJiraStartTime;
            InitialSyncTfsToJiraFinishTime = that.InitialSyncTfsToJiraFinishTime;
            InitialSyncJiraToTfsStartTime = that.InitialSyncJiraToTfsStartTime;
            InitialSyncJiraToTfsFinishTime = that.InitialSyncJiraToTfsFinishTime;
            InitialSyncErrorsLimitReached = that.InitialSyncErrorsLimitReached;
            InitialSyncMode = that.InitialSyncMode;

            UseCustomAdUserProperty = that.UseCustomAdUserProperty;
            CustomAdHost = that.CustomAdHost;
            CustomAdLogin = that.CustomAdLogin;
            // Goes through CustomAdPassword, so a null source password stays null here instead of
            // being encrypted.
            CustomAdPassword = that.CustomAdPassword;
            CustomAdIdentityType = that.CustomAdIdentityType;

            ProfileWizardStep = that.ProfileWizardStep;
            // Copied as raw ints, bypassing the FilterMatching casts.
            JiraFilterMatchingInt = that.JiraFilterMatchingInt;
            TfsFilterMatchingInt = that.TfsFilterMatchingInt;
            InitialSyncDirection = that.InitialSyncDirection;

            HierarchySyncIsOn = that.HierarchySyncIsOn;
            HierarchyUseEpicLinks = that.HierarchyUseEpicLinks;
            HierarchyJiraLinkType = that.HierarchyJiraLinkType;

            // Copies the reference, so both profiles share one UserMappingsConfiguration instance.
            // UserMappingsConfigurationId itself is not assigned here.
            this.UserMappingsConfiguration = that.UserMappingsConfiguration;
        }

        /// <summary>
        /// Returns the profile to the never-started state: status NeverStarted, all counters 0,
        /// mode 0 and the error flag false. Every initial-sync time is set from
        /// DateTimeUtils.GetSqlCompactDefault(). The four directional times pass through local-time
        /// setters that convert the default to UTC, while InitialSyncStartedTime stores it
        /// unchanged.
        /// </summary>
        public void InitInitialSyncFields()
        {
            this.InitialSyncStatus = InitialSynchronizationStatus.NeverStarted;
            var defaultDateTime = DateTimeUtils.GetSqlCompactDefault();
            InitialSyncStartedTime = defaultDateTime;
            InitialSyncTfsToJiraStartTime = defaultDateTime;
            InitialSyncTfsToJiraFinishTime = defaultDateTime;
            InitialSyncJiraToTfsStartTime = defaultDateTime;
            InitialSyncJiraToTfsFinishTime = defaultDateTime;
            LastVersionsCheckTimeUtc = defaultDateTime.ToUniversalTime();
            InitialSyncIssuesProcessed = 0;
            InitialSyncIssuesSynchronized = 0;
            InitialSyncIssuesErrors = 0;
            InitialSyncIssuesTotal = 0;

            InitialSyncWorkItemsProcessed = 0;
            InitialSyncWorkItemsSynchronized = 0;
            InitialSyncWorkItemsErrors = 0;
            InitialSyncWorkItemsTotal = 0;
            InitialSyncErrorsLimitReached = false;
            InitialSyncModeInt = 0;
        }

        #region Field mapping
        // Field mapping
        public FieldMapping GetMappingById(int id)
        {
            // Returns null when no mapping has that Id. If several share it, the first in list
            // order wins.
            return FieldMappings.FirstOrDefault((mapping) => mapping.Id == id);
        }
        #endregion

        public virtual Synchronization GetLastSynchronizationFor(
            SynchronizerDbContext dbContext,
            String issueKey,
            String workItemId)
        {
            // Queries the context's Synchronizations rather than a collection on this entity,
            // matching both keys and this profile's Guid. Returns null when nothing matches.
            return dbContext.Synchronizations.FirstOrDefault(
                sync =>
                sync.IssueKey == issueKey &&
                sync.WorkItemId == workItemId &&
                sync.SyncProfile.Guid == Guid);
        }

        /// <summary>
        /// Sorts a copy of SynchronizationErrors newest first by TimestampUtc, then pages it.
        /// </summary>
        public IEnumerable<SynchronizationError> GetSynchronizationErrors(Int32 limit = -1, Int32 offset = 0)
        {
            var errors = SynchronizationErrors
                .OrderByDescending(v => v.TimestampUtc)
                .ToList();

            // A limit of 0 or less, including the default -1, returns the whole sorted list and
            // ignores offset.
            if (limit <= 0)
            {
                return errors;
            }
            // Takes up to limit items from offset, stopping at the end of the list. With 10
            // errors, limit 3 and offset 8, the count is min(min(10, 3), 10 - 8) = 2, giving the
            // 9th and 10th newest. offset must lie between 0 and the error count or GetRange
            // throws ArgumentOutOfRangeException; offset equal to the count gives an empty list.
            return errors.GetRange(offset, Math.Min(Math.Min(errors.Count, limit), errors.Count - offset));
        }

        public virtual SynchronizationError GetLastSynchronizationErrorFor(
            String issueKey,
            String workItemId)
        {
            // Searches in stored list order, without the timestamp sort GetSynchronizationErrors
            // applies. Returns null when no error matches both ids.
            return
                SynchronizationErrors.FirstOrDefault(
                    error => error.JiraIssueKey == issueKey && error.TfsWorkItemId == workItemId);
        }

        /// <summary>
        /// Checks the settings in a fixed order and throws ArgumentException on the first failure,
        /// so one call reports only one problem. Most strings must be non-empty, but JiraPassword,
        /// TfsDomain and TfsPassword need only be non-null, so an empty password or domain passes.
        /// </summary>
        public void Verify()
        {
            // Name
            if (String.IsNullOrEmpty(Name))
            {
                throw new ArgumentException("Profile Name must not be empty");
            }

            // Sync Interval
            if (SyncInterval < 1)
            {
                throw new ArgumentException("Synchronization Interval must be a positive number");
            }

            // JIRA URL
            if (String.IsNullOrEmpty(JiraUrl))
            {
                throw new ArgumentException("JIRA URL must not be empty");
            }
            // JIRA user
            if (String.IsNullOrEmpty(JiraUser))
            {
                throw new ArgumentException("JIRA User Login must not be empty");
            }
            // JIRA password
            if (JiraPassword == null) // ALLOW empty 
            {
                throw new ArgumentException("JIRA Password must not be null");
            }
            // JIRA project
            if (String.IsNullOrEmpty(JiraProject))
            {
                throw new ArgumentException("JIRA Project must not be empty");
            }
            // JIRA field
            if (String.IsNullOrEmpty(JiraTfsCustomFieldId))
            {
                throw new ArgumentException("JIRA TFS Custom Field Name must not be empty");
            }

            // TFS URL
            if (String.IsNullOrEmpty(TfsUrl))
            {
                throw new ArgumentException("TFS URL must not be empty");
            }
            // TFS user
            if (String.IsNullOrEmpty(TfsUser))
            {
                throw new ArgumentException("TFS User Login must not be empty");
            }
            // TFS domain
            if (TfsDomain == null) // ALLOW empty
            {
                throw new ArgumentException("TFS Domain must not be null");
            }
            // TFS password
            if (TfsPassword == null) // ALLOW empty
            {
                throw new ArgumentException("TFS Password must not be null");
            }
            // TFS collection
            if (String.IsNullOrEmpty(TfsCollection))
            {
                throw new ArgumentException("TFS Project Collection must not be empty");
            }
            // TFS project
            if (String.IsNullOrEmpty(TfsProject))
            {
                throw new ArgumentException("TFS Project must not be empty");
            }
            // TFS Custom field name is required only if sync is not based on history
            if (String.IsNullOrEmpty(TfsJiraCustomFieldName) && !UseTfsHistory)
            {
                throw new ArgumentException("TFS JIRA Custom Field Name must not be empty");
            }
        }

        public override string ToString()
        {
            return $"{GetType()}@{GetHashCode()}: name={Name}, state={State}";
        }

        /// <summary>
        /// Prepares an initial sync in exactly one direction; both flags true or both false throw.
        /// It sets the status and mode, clears the error-limit flag, and writes the time window and
        /// zeroed counters only for the chosen direction. The other direction's values are left as
        /// they were.
        /// </summary>
        public void InitializeInitialSyncProfile(bool jiraToTfs, bool tfsToJira, DateTime startTime, DateTime endTime,
            InitialSynchronizationMode mode)
        {
            if (jiraToTfs && tfsToJira || !jiraToTfs && !tfsToJira)
            {
                throw new ArgumentException($"Direction has to be defined, but got jiraToTfs: {jiraToTfs}, tfsToJira: {tfsToJira}");
            }

            // ResyncCreate runs the remove phase first; every other mode starts straight in the
            // create phase.
            this.InitialSyncStatus = mode == InitialSynchronizationMode.ResyncCreate ? InitialSynchronizationStatus.RunningRemovePhase : InitialSynchronizationStatus.RunningCreatePhase;

            InitialSyncErrorsLimitReached = false;
            InitialSyncMode = mode;

            if (jiraToTfs)
            {
                InitialSyncJiraToTfsStartTime = startTime;
                InitialSyncJiraToTfsFinishTime = endTime;

                InitialSyncIssuesProcessed = 0;
                InitialSyncIssuesSynchronized = 0;
                InitialSyncIssuesErrors = 0;
                InitialSyncIssuesTotal = 0;
            }
            if (tfsToJira)
            {
                InitialSyncTfsToJiraStartTime = startTime;
                InitialSyncTfsToJiraFinishTime = endTime;

                InitialSyncWorkItemsProcessed = 0;
                InitialSyncWorkItemsSynchronized = 0;
                InitialSyncWorkItemsErrors = 0;
                InitialSyncWorkItemsTotal = 0;
            }

            // Because the guard above rejects both-or-neither, exactly one of these two branches
            // runs.
            if (jiraToTfs && !tfsToJira)
            {
                InitialSyncDirection = SynchronizationDirection.JiraToTfs;
            }

            if (!jiraToTfs && tfsToJira)
            {
                InitialSyncDirection = SynchronizationDirection.TfsToJira;
            }
            // Stored in UTC to match GetInitialSyncDuration, which subtracts it from
            // DateTime.UtcNow.
            InitialSyncStartedTime = DateTime.UtcNow;
        }

        public void StopInitialSync()
        {
            // Only the status changes; counters, times and mode keep their values.
            InitialSyncStatus = InitialSynchronizationStatus.StoppedManual;
        }

        public TimeSpan GetInitialSyncDuration()
        {
            // After InitInitialSyncFields, this measures from the SQL Compact default time rather
            // than from a real start.
            return DateTime.UtcNow - InitialSyncStartedTime;
        }

        private string DecryptPassword(string encryptedPassword)
        {
            // A new CryptoService is created on each call, and the Guid in force at read time is
            // passed as the key.
            ICryptoService crypto = new CryptoService();
            return crypto.DecodeSynchronizerPassword(encryptedPassword, Guid);
        }

        private string CryptPassword(string plainTextPassword)
        {
            // Encodes under the current Guid, which is why Guid has to be set before any password
            // setter runs.
            ICryptoService crypto = new CryptoService();
            return crypto.EncodeSynchronizerPassword(plainTextPassword, Guid);
        }
    }
}
