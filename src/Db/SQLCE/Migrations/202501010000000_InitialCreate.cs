/*
 * Builds every table of the schema in Up, with primary keys, foreign keys and indexes, and removes
 * them all again in Down. Tables are created parents first so each foreign key names a table that
 * already exists, and they are dropped in exact reverse order. Cascading deletes form two trees.
 * One sits under SyncProfiles and covers mappings, filters, links, sync records and errors. The
 * other sits under JiraCheckinsScanConfigs and covers repositories, changesets with their changes,
 * notes and hits, and Git commit index items. The IMigrationMetadata members give Entity Framework
 * the Id it records in its migration history and the model snapshot it compares against the
 * current model.
 */
using System.Data.Entity.Migrations;
using System.Data.Entity.Migrations.Infrastructure;

namespace synchronizer.Db.SQLCE.Migrations
{
    /// <summary>
    /// The whole schema of SynchronizerDbContext for a new database.
    /// </summary>
    public partial class InitialCreate : DbMigration, IMigrationMetadata
    {
        /// <summary>
        /// Each CreateTable also emits that table's primary key, foreign keys and indexes. Up fails
        /// on a database that already holds any of these tables, so Entity Framework runs it only
        /// when this migration's Id is absent from its history.
        /// </summary>
        public override void Up()
        {
            // Created first because both SyncProfiles and UserMappings reference it. The Default*
            // columns hold a single user pair on the configuration row itself, separate from the
            // many rows in UserMappings.
            CreateTable(
                "dbo.UserMappingsConfigurations",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(maxLength: 500),
                        JiraUrl = c.String(maxLength: 2000),
                        TfsUrl = c.String(maxLength: 2000),
                        DefaultJiraUsername = c.String(maxLength: 500),
                        DefaultJiraAccountId = c.String(maxLength: 500),
                        DefaultJiraDisplayName = c.String(maxLength: 500),
                        DefaultTfsUserDisplayName = c.String(maxLength: 500),
                    })
                .PrimaryKey(t => t.Id);

            // Keyed by a Guid that the database does not generate, so the application must assign
            // it before insert. Nearly every column is non-nullable, so an insert must supply all
            // of them, and the mode and direction settings are plain int columns. The ciphered
            // password columns are 800 wide against 500 for the plain ones. The optional
            // UserMappingsConfiguration_Id has no cascade, so the database refuses to delete a
            // configuration that a profile still references.
            CreateTable(
                "dbo.SyncProfiles",
                c => new
                    {
                        Guid = c.Guid(nullable: false),
                        Name = c.String(maxLength: 500),
                        TfsUrl = c.String(maxLength: 2000),
                        TfsUser = c.String(maxLength: 256),
                        TfsDomain = c.String(maxLength: 500),
                        TfsPassword = c.String(maxLength: 500),
                        CipheredTfsPassword = c.String(maxLength: 800),
                        TfsCollection = c.String(maxLength: 500),
                        TfsProject = c.String(maxLength: 500),
                        TfsJiraCustomFieldName = c.String(maxLength: 255),
                        TfsJiraReporter = c.String(maxLength: 256),
                        JiraUrl = c.String(maxLength: 2000),
                        JiraUser = c.String(maxLength: 256),
                        JiraPassword = c.String(maxLength: 500),
                        CipheredJiraPassword = c.String(maxLength: 800),
                        JiraProject = c.String(maxLength: 500),
                        JiraTfsCustomFieldId = c.String(maxLength: 255),
                        JiraVersion = c.String(maxLength: 40),
                        TfsVersion = c.String(maxLength: 40),
                        LastVersionsCheckTimeUtc = c.DateTime(nullable: false),
                        HostedTfs = c.Boolean(nullable: false),
                        UseTfsHistory = c.Boolean(nullable: false),
                        OnDemandJira = c.Boolean(nullable: false),
                        InitialSyncStartedTime = c.DateTime(nullable: false),
                        InitSyncTfsToJiraStartTimeUtc = c.DateTime(nullable: false),
                        InitSyncTfsToJiraFinishTimeUtc = c.DateTime(nullable: false),
                        InitSyncJiraToTfsStartTimeUtc = c.DateTime(nullable: false),
                        InitSyncJiraToTfsFinishTimeUtc = c.DateTime(nullable: false),
                        InitialSyncIssuesProcessed = c.Int(nullable: false),
                        InitialSyncIssuesSynchronized = c.Int(nullable: false),
                        InitialSyncIssuesErrors = c.Int(nullable: false),
                        InitialSyncIssuesTotal = c.Int(nullable: false),
                        InitialSyncWorkItemsProcessed = c.Int(nullable: false),
                        InitSyncWorkItemsSynchronized = c.Int(nullable: false),
                        InitialSyncWorkItemsErrors = c.Int(nullable: false),
                        InitialSyncWorkItemsTotal = c.Int(nullable: false),
                        InitialSyncErrorsLimitReached = c.Boolean(nullable: false),
                        InitialSyncModeInt = c.Int(nullable: false),
                        InitialSyncStatusInt = c.Int(nullable: false),
                        InitialSyncDirection = c.Int(nullable: false),
                        JiraFilterMatchingInt = c.Int(nullable: false),
                        UseCustomAdUserProperty = c.Boolean(nullable: false),
                        CustomAdHost = c.String(maxLength: 2000),
                        CustomAdLogin = c.String(maxLength: 256),
                        CustomAdPassword = c.String(maxLength: 500),
                        CustomAdIdentityType = c.String(maxLength: 500),
                        ProfileWizardStep = c.Int(nullable: false),
                        TfsFilterMatchingInt = c.Int(nullable: false),
                        LastAttemptedScanUtc = c.DateTime(nullable: false),
                        LastSuccessfulScanUtc = c.DateTime(nullable: false),
                        SyncInterval = c.Int(nullable: false),
                        StateInt = c.Int(nullable: false),
                        ErrorhandlingMode = c.Int(nullable: false),
                        RemoteLinksMappingMode = c.Int(nullable: false),
                        AttachmentMappingMode = c.Int(nullable: false),
                        SyncDirection = c.Int(nullable: false),
                        CommentSyncDirection = c.Int(nullable: false),
                        SubtaskSyncDirection = c.Int(nullable: false),
                        TfsLinkTypeForSubtasks = c.String(maxLength: 500),
                        HierarchySyncIsOn = c.Boolean(nullable: false),
                        HierarchyUseEpicLinks = c.Boolean(nullable: false),
                        HierarchyJiraLinkType = c.Int(nullable: false),
                        HierarchyJiraLinkIsInverted = c.Boolean(nullable: false),
                        UserMappingsConfiguration_Id = c.Int(),
                    })
                .PrimaryKey(t => t.Guid)
                .ForeignKey("dbo.UserMappingsConfigurations", t => t.UserMappingsConfiguration_Id)
                .Index(t => t.UserMappingsConfiguration_Id);

            // SyncProfile_Guid is required and cascades, so deleting a profile removes its field
            // mappings and, through the cascade in ValueMappings, their value pairs too. Default
            // values get 4000 characters, the widest bounded string width in this schema.
            CreateTable(
                "dbo.FieldMappings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        JiraField = c.String(maxLength: 500),
                        TfsField = c.String(maxLength: 500),
                        JiraDefaultValue = c.String(maxLength: 4000),
                        TfsDefaultValue = c.String(maxLength: 4000),
                        JiraType = c.String(maxLength: 255),
                        JiraCustomFieldName = c.String(maxLength: 500),
                        TfsType = c.String(maxLength: 255),
                        TfsListSeparator = c.String(maxLength: 10),
                        MappingMode = c.Int(nullable: false),
                        MappingDirection = c.Int(nullable: false),
                        IgnoreIllegalStateTransitions = c.Boolean(nullable: false),
                        IsDefault = c.Boolean(nullable: false),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true)
                .Index(t => t.SyncProfile_Guid);

            // Second level of the cascade chain from SyncProfiles through FieldMappings.
            // FieldMapping_Id is required, so a value pair cannot exist without its field mapping.
            CreateTable(
                "dbo.ValueMappings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        JiraValue = c.String(maxLength: 4000),
                        TfsValue = c.String(maxLength: 4000),
                        IsDefault = c.Boolean(nullable: false),
                        FieldMapping_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.FieldMappings", t => t.FieldMapping_Id, cascadeDelete: true)
                .Index(t => t.FieldMapping_Id);

            // Holds nothing but its key and its profile reference. It is the parent of
            // ItemsLinkTypesMappings, so it must be created before that table, and it is deleted
            // together with its profile.
            CreateTable(
                "dbo.ItemsLinkingConfigs",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true)
                .Index(t => t.SyncProfile_Guid);

            // JiraLinkType is an int while TfsLinkType is a string of up to 200 characters, the
            // same pair of types used in KnownItemsLinks. Rows cascade from ItemsLinkingConfigs,
            // which in turn cascade from SyncProfiles.
            CreateTable(
                "dbo.ItemsLinkTypesMappings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        JiraLinkType = c.Int(nullable: false),
                        TfsLinkType = c.String(maxLength: 200),
                        IsLinkDirectionInverted = c.Boolean(nullable: false),
                        ItemsLinkingConfig_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.ItemsLinkingConfigs", t => t.ItemsLinkingConfig_Id, cascadeDelete: true)
                .Index(t => t.ItemsLinkingConfig_Id);

            // Unlike the sibling tables, the profile column is named SyncProfileGuid with no
            // underscore, yet it is still a required, cascading foreign key to SyncProfiles. Each
            // row stores both ends of a link on both sides: two Jira keys and two int TFS work
            // item ids.
            CreateTable(
                "dbo.KnownItemsLinks",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        SyncProfileGuid = c.Guid(nullable: false),
                        JiraIssue1Key = c.String(maxLength: 255),
                        JiraIssue2Key = c.String(maxLength: 255),
                        JiraLinkType = c.Int(nullable: false),
                        TfsWorkItem1Id = c.Int(nullable: false),
                        TfsWorkItem2Id = c.Int(nullable: false),
                        TfsLinkType = c.String(maxLength: 200),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfileGuid, cascadeDelete: true)
                .Index(t => t.SyncProfileGuid);

            // FieldMappingId is a nullable plain int, not a foreign key, so deleting a field
            // mapping leaves its errors in place with the old id. TfsWorkItemId is a string here,
            // as in Synchronizations, while KnownItemsLinks uses int. ErrorDetails has no
            // maxLength, unlike ErrorSummary, which is capped at 4000.
            CreateTable(
                "dbo.SynchronizationErrors",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        TimestampUtc = c.DateTime(nullable: false),
                        JiraIssueKey = c.String(maxLength: 255),
                        JiraIssueUpdateDate = c.DateTime(nullable: false),
                        TfsWorkItemId = c.String(maxLength: 255),
                        TfsWorkItemRevision = c.Int(nullable: false),
                        SynchronizationDirection = c.Int(nullable: false),
                        FieldMappingId = c.Int(),
                        JiraField = c.String(maxLength: 500),
                        TfsField = c.String(maxLength: 500),
                        JiraType = c.String(maxLength: 255),
                        TfsType = c.String(maxLength: 255),
                        ErrorSummary = c.String(maxLength: 4000),
                        ErrorDetails = c.String(),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true)
                .Index(t => t.SyncProfile_Guid);

            // Each row is one filter condition. Type and Operator are ints and FieldValue holds up
            // to 4000 characters. Rows are removed with their profile.
            CreateTable(
                "dbo.SynchronizationFilters",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        FieldName = c.String(maxLength: 500),
                        FieldId = c.String(maxLength: 500),
                        FieldValue = c.String(maxLength: 4000),
                        Type = c.Int(nullable: false),
                        Operator = c.Int(nullable: false),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true)
                .Index(t => t.SyncProfile_Guid);

            // The lookup helpers filter this table on IssueKey, WorkItemId and profile and take
            // the highest Id. Only SyncProfile_Guid is indexed, so the key filters are applied
            // within one profile's rows.
            CreateTable(
                "dbo.Synchronizations",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        IssueKey = c.String(maxLength: 255),
                        WorkItemId = c.String(maxLength: 255),
                        TimestampUtc = c.DateTime(nullable: false),
                        JiraIssueUpdateDate = c.DateTime(nullable: false),
                        TfsWorkItemRevision = c.Int(nullable: false),
                        SyncProfile_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.SyncProfiles", t => t.SyncProfile_Guid, cascadeDelete: true)
                .Index(t => t.SyncProfile_Guid);

            // Must come after UserMappingsConfigurations, which it references with a required,
            // cascading key. Deleting a configuration therefore removes its user rows, though the
            // delete only goes through once no SyncProfile points at that configuration.
            CreateTable(
                "dbo.UserMappings",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        JiraUsername = c.String(maxLength: 500),
                        JiraAccountId = c.String(maxLength: 500),
                        JiraDisplayName = c.String(maxLength: 500),
                        TfsUserDisplayName = c.String(maxLength: 500),
                        UserMappingsConfiguration_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.UserMappingsConfigurations", t => t.UserMappingsConfiguration_Id, cascadeDelete: true)
                .Index(t => t.UserMappingsConfiguration_Id);

            // The setting name itself is the required primary key, so each name can appear at most
            // once. Value is nullable and capped at 4000.
            CreateTable(
                "dbo.ApplicationSettings",
                c => new
                    {
                        Key = c.String(nullable: false, maxLength: 255),
                        Value = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Key);

            // A standalone table with no foreign keys. HostName is its only required string,
            // matching [Required] on the entity. Port and TimeoutInSeconds are non-nullable ints
            // whose ranges are checked by validation, not by the database.
            CreateTable(
                "dbo.SmtpConfigurations",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(maxLength: 255),
                        IsEnabled = c.Boolean(nullable: false),
                        HostName = c.String(nullable: false, maxLength: 500),
                        Port = c.Int(nullable: false),
                        UseSSL = c.Boolean(nullable: false),
                        UserName = c.String(maxLength: 500),
                        Password = c.String(maxLength: 500),
                        FromEmailAddress = c.String(maxLength: 500),
                        ToEmailAddress = c.String(maxLength: 2000),
                        EmailSubjectPrefix = c.String(maxLength: 255),
                        SynchronizerUrl = c.String(maxLength: 2000),
                        TimeoutInSeconds = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id);

            // Has no relations. LastSentTimeUtc is the only nullable date column here, while the
            // first and last occurrence times are required. EventLevel has no maxLength, unlike
            // the 4000-wide Message and the 800-wide GroupingString.
            CreateTable(
                "dbo.LoggingEventEntities",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        GroupingString = c.String(maxLength: 800),
                        MergedEventsCount = c.Int(nullable: false),
                        EventLevel = c.String(),
                        Message = c.String(maxLength: 4000),
                        FirstOccurenceTimeUtc = c.DateTime(nullable: false),
                        LastOccurenceTimeUtc = c.DateTime(nullable: false),
                        IsSent = c.Boolean(nullable: false),
                        LastSentTimeUtc = c.DateTime(),
                    })
                .PrimaryKey(t => t.Id);

            // Root of the second cascade tree. Deleting a row removes its TfsRepositories and,
            // through them, their changesets, changes, check-in notes, issue and project hits, and
            // Git commit index items. As with SyncProfiles, the Guid key is assigned by the
            // application.
            CreateTable(
                "dbo.JiraCheckinsScanConfigs",
                c => new
                    {
                        Guid = c.Guid(nullable: false),
                        JiraUrl = c.String(maxLength: 2000),
                        CryptoKey = c.String(maxLength: 4000),
                    })
                .PrimaryKey(t => t.Guid);

            // The revision and timestamp counters are 64-bit (c.Long), unlike the int counters
            // elsewhere in this schema. GitStartDate is the only nullable date. The table must be
            // created after JiraCheckinsScanConfigs and before TfsChangeSets and
            // GitCommitIndexItems.
            CreateTable(
                "dbo.TfsRepositories",
                c => new
                    {
                        Guid = c.Guid(nullable: false),
                        Url = c.String(maxLength: 2000),
                        UserName = c.String(maxLength: 256),
                        Domain = c.String(maxLength: 500),
                        Password = c.String(maxLength: 500),
                        CipheredPassword = c.String(maxLength: 800),
                        Collection = c.String(maxLength: 500),
                        TfsProject = c.String(maxLength: 500),
                        Folder = c.String(maxLength: 260),
                        Version = c.String(maxLength: 10),
                        StartRevision = c.Long(nullable: false),
                        LastScannedRevision = c.Long(nullable: false),
                        OldestScannedItemTimestamp = c.Long(nullable: false),
                        LatestScannedItemTimestamp = c.Long(nullable: false),
                        MaxRevision = c.Long(nullable: false),
                        LastScanUtc = c.DateTime(nullable: false),
                        ScanSize = c.Int(nullable: false),
                        MaxScannedFiles = c.Int(nullable: false),
                        HostedTfs = c.Boolean(nullable: false),
                        Enabled = c.Boolean(nullable: false),
                        GitRepo = c.Boolean(nullable: false),
                        GitRepoId = c.String(maxLength: 40),
                        GitRepoName = c.String(maxLength: 200),
                        GitProject = c.String(maxLength: 500),
                        GitStartDate = c.DateTime(),
                        IsCloneInProgress = c.Boolean(nullable: false),
                        JiraCheckinsScanConfig_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Guid)
                .ForeignKey("dbo.JiraCheckinsScanConfigs", t => t.JiraCheckinsScanConfig_Guid, cascadeDelete: true)
                .Index(t => t.JiraCheckinsScanConfig_Guid);

            // Holds a 64-bit TfsId and a GitSha of up to 40 characters, the length of a
            // hexadecimal SHA-1 hash. It is the parent of TfsChanges, TfsCheckinNotes, IssueHits
            // and ProjectHits, so it is created before all of them.
            CreateTable(
                "dbo.TfsChangeSets",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        TfsId = c.Long(nullable: false),
                        GitSha = c.String(maxLength: 40),
                        Date = c.DateTime(nullable: false),
                        Author = c.String(maxLength: 500),
                        TotalChanges = c.Int(nullable: false),
                        Comment = c.String(maxLength: 4000),
                        TfsRepository_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsRepositories", t => t.TfsRepository_Guid, cascadeDelete: true)
                .Index(t => t.TfsRepository_Guid);

            // Path is capped at 4000 and ItemId is 64-bit. Rows disappear when their changeset is
            // deleted.
            CreateTable(
                "dbo.TfsChanges",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Path = c.String(maxLength: 4000),
                        ItemId = c.Long(nullable: false),
                        Type = c.Int(nullable: false),
                        IsFile = c.Boolean(nullable: false),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true)
                .Index(t => t.TfsChangeSet_Id);

            // Name and value pairs tied to a changeset by a required key, deleted along with it.
            CreateTable(
                "dbo.TfsCheckinNotes",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        Name = c.String(maxLength: 500),
                        Value = c.String(maxLength: 4000),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true)
                .Index(t => t.TfsChangeSet_Id);

            // IssueKey is required, bounded at 255 and indexed together with RepositoryGuid as
            // IX_IssueKey_Repo, so lookups by issue within one repository can use that index.
            // RepositoryGuid is a plain column, not a foreign key. Cascading deletes reach these
            // rows only through TfsChangeSet_Id.
            CreateTable(
                "dbo.IssueHits",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        IssueKey = c.String(nullable: false, maxLength: 255),
                        RepositoryGuid = c.Guid(nullable: false),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true)
                .Index(t => new { t.IssueKey, t.RepositoryGuid }, name: "IX_IssueKey_Repo")
                .Index(t => t.TfsChangeSet_Id);

            // Same shape as IssueHits, but ProjectKey is nullable and has no index of its own.
            // Only the changeset index exists here.
            CreateTable(
                "dbo.ProjectHits",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        ProjectKey = c.String(maxLength: 256),
                        RepositoryGuid = c.Guid(nullable: false),
                        TfsChangeSet_Id = c.Int(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsChangeSets", t => t.TfsChangeSet_Id, cascadeDelete: true)
                .Index(t => t.TfsChangeSet_Id);

            // Hangs directly off TfsRepositories rather than off a changeset. CommitId has no
            // maxLength. Nothing references this table, so it is created last and dropped first.
            CreateTable(
                "dbo.GitCommitIndexItems",
                c => new
                    {
                        Id = c.Int(nullable: false, identity: true),
                        CommitId = c.String(),
                        CommitDetailsFetched = c.Boolean(nullable: false),
                        UpwardScanning = c.Boolean(nullable: false),
                        TfsRepository_Guid = c.Guid(nullable: false),
                    })
                .PrimaryKey(t => t.Id)
                .ForeignKey("dbo.TfsRepositories", t => t.TfsRepository_Guid, cascadeDelete: true)
                .Index(t => t.TfsRepository_Guid);
        }

        /// <summary>
        /// Drops the tables in exact reverse of Up, each child before the parent it references,
        /// because a table cannot be dropped while another table's foreign key still points at it.
        /// Each table's own keys and indexes go with it, along with all of its data.
        /// </summary>
        public override void Down()
        {
            DropTable("dbo.GitCommitIndexItems");
            DropTable("dbo.ProjectHits");
            DropTable("dbo.IssueHits");
            DropTable("dbo.TfsCheckinNotes");
            DropTable("dbo.TfsChanges");
            DropTable("dbo.TfsChangeSets");
            DropTable("dbo.TfsRepositories");
            DropTable("dbo.JiraCheckinsScanConfigs");
            DropTable("dbo.LoggingEventEntities");
            DropTable("dbo.SmtpConfigurations");
            DropTable("dbo.ApplicationSettings");
            DropTable("dbo.UserMappings");
            DropTable("dbo.Synchronizations");
            DropTable("dbo.SynchronizationFilters");
            DropTable("dbo.SynchronizationErrors");
            DropTable("dbo.KnownItemsLinks");
            DropTable("dbo.ItemsLinkTypesMappings");
            DropTable("dbo.ItemsLinkingConfigs");
            DropTable("dbo.ValueMappings");
            DropTable("dbo.FieldMappings");
            // SyncProfiles goes before UserMappingsConfigurations because its optional foreign key
            // points there.
            DropTable("dbo.SyncProfiles");
            DropTable("dbo.UserMappingsConfigurations");
        }

        // Normally InitialCreate.Designer.cs + .resx written by Add-Migration.
        string IMigrationMetadata.Id => "202501010000000_InitialCreate";

        /// <summary>
        /// Null because there is no earlier model for this migration to start from.
        /// </summary>
        string IMigrationMetadata.Source => null;

        /// <summary>
        /// Returns TargetModel as the snapshot of the model after this migration. Entity Framework
        /// compares it with the current model to decide whether the model has changed since.
        /// </summary>
        string IMigrationMetadata.Target => TargetModel;
    }
}
