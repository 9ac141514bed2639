/*
 * Entity Framework 6 context that defines the synchronizer's tables and implements four context
 * interfaces on one class. It is abstract, so it is only used through a derived class. Each DbSet
 * or IDbSet property becomes a table, which EF fills in when the context is constructed.
 * OnModelCreating declares the relationships, almost all required one-to-many with cascade delete.
 * Deleting a sync profile therefore removes its errors, field mappings with their value mappings,
 * filters, linking configurations with their link type mappings, known links and synchronization
 * records. Deleting a repository removes its changesets and Git commit index items, and each
 * changeset's changes, check-in notes and issue and project hits.
 */
using System.Data.Common;
using System.Data.Entity;
using log4net;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;

namespace synchronizer.Domain
{
    public abstract class SynchronizerDbContext : DbContext, ISynchronizationProfileContext, ISynchronizerContext, IRepositoryScanningContext, IApplicationSettingsContext
    {
        public DbSet<SyncProfile> Profiles { get; set; }
        
        public DbSet<FieldMapping> FieldMappings { get; set; }
        
        public DbSet<ValueMapping> ValueMappings { get; set; }
        
        public DbSet<SynchronizationError> SynchronizationErrors { get; set; }
        
        public DbSet<Synchronization> Synchronizations { get; set; }
        
        public DbSet<JiraCheckinsScanConfig> Configs { get; set; }
        
        public DbSet<TfsRepository> Repositories { get; set; }
        
        public DbSet<TfsChangeSet> ChangeSets { get; set; }
        
        public DbSet<TfsCheckinNote> CheckinNotes { get; set; }
        
        public DbSet<TfsChange> Changes { get; set; }
        
        public DbSet<IssueHit> IssueHits { get; set; }
        
        public DbSet<ProjectHit> ProjectHits { get; set; }

        public IDbSet<SynchronizationFilter> SynchronizationFilters { get; set; }

        public IDbSet<ApplicationSetting> ApplicationSettings { get; set; }
        
        public DbSet<GitCommitIndexItem> GitCommitIndexItems { get; set; }
        
        public DbSet<ItemsLinkingConfiguration> ItemsLinkingConfigurations { get; set; }
        
        public DbSet<ItemsLinkTypesMapping> ItemsLinkTypesMappings { get; set; }
        
        public DbSet<KnownItemsLink> KnownItemsLinks { get; set; }
        
        public DbSet<SmtpConfiguration> SmtpConfigurations { get; set; }
        
        public DbSet<LoggingEventEntity> LoggingEvents { get; set; }
        
        public DbSet<UserMappingsConfiguration> UserMappingsConfigurations { get; set; }
        
        public DbSet<UserMapping> UserMappings { get; set; }

        /// <summary>
        /// With no argument, EF6 derives the database or connection string name from the derived
        /// context's full type name.
        /// </summary>
        public SynchronizerDbContext()
        {
        }

        /// <summary>
        /// The string may be a full connection string or the name of one in configuration.
        /// </summary>
        public SynchronizerDbContext(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// b is passed to DbContext as its contextOwnsConnection flag.
        /// </summary>
        protected SynchronizerDbContext(DbConnection connectionString, bool b)
            : base(connectionString, b)
        {
        }

        protected override void Dispose(bool disposing)
        {
            System.GC.Collect();
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Errors keep a required back-reference to their profile and are deleted along with
            // it.
            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.SynchronizationErrors)
                .WithRequired(syncError => syncError.SyncProfile)
                .WillCascadeOnDelete();

            //one to many relation between sync profiles
            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.FieldMappings)
                .WithRequired()
                .WillCascadeOnDelete();
            
            //one to many relation between sync profiles
            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.SynchronizationFilters)
                .WithRequired()
                .WillCascadeOnDelete();

            //one to many relation between mappings for field
            modelBuilder.Entity<FieldMapping>()
                .HasMany(x => x.ValueMappings)
                .WithRequired()
                .WillCascadeOnDelete();
            
            //one to many relation between config and repositories
            modelBuilder.Entity<JiraCheckinsScanConfig>()
                .HasMany(x => x.RepoConfigs)
                .WithRequired(x => x.JiraCheckinsScanConfig)
                .WillCascadeOnDelete();

            //two levels hierarchy with cascade delete
            modelBuilder.Entity<TfsRepository>()
                .HasMany(x => x.ChangeSets)
                .WithRequired(x => x.TfsRepository)
                .WillCascadeOnDelete();
            
            //two levels hierarchy with cascade delete
            modelBuilder.Entity<TfsRepository>()
                .HasMany(x => x.GitCommitIndexItems)
                .WithRequired(x => x.TfsRepository)
                .WillCascadeOnDelete();

            // Changes, check-in notes, issue hits and project hits each require their changeset,
            // so deleting a changeset, directly or through its repository, deletes them as well.
            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.Changes)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete();

            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.CheckinNotes)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete();
            
            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.IssueHits)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete();
            
            modelBuilder.Entity<TfsChangeSet>()
                .HasMany(x => x.ProjectHits)
                .WithRequired(x => x.TfsChangeSet)
                .WillCascadeOnDelete();

            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.ItemsLinkingConfigurations)
                .WithRequired()
                .WillCascadeOnDelete();

            // HasForeignKey binds link type mappings to their ItemsLinkingConfigurationId property
            // instead of a column EF would generate.
            modelBuilder.Entity<ItemsLinkingConfiguration>()
                .HasMany(x => x.LinkTypesMappings)
                .WithRequired()
                .HasForeignKey(x => x.ItemsLinkingConfigurationId)
                .WillCascadeOnDelete();
            
            // Known links use SyncProfileGuid as the foreign key column pointing at their profile.
            modelBuilder.Entity<SyncProfile>()
                .HasMany(x => x.KnownItemsLinks)
                .WithRequired()
                .HasForeignKey(x => x.SyncProfileGuid)
                .WillCascadeOnDelete();
            
            // Every synchronization record must reference a profile and is deleted with it;
            // WithMany() gives SyncProfile no collection navigation for these records.
            modelBuilder.Entity<Synchronization>()
                .HasRequired(x => x.SyncProfile)
                .WithMany()
                .WillCascadeOnDelete();
            
            // A profile may have no user mappings configuration, which matches the nullable
            // UserMappingsConfigurationId.
            modelBuilder.Entity<SyncProfile>()
                .HasOptional(x => x.UserMappingsConfiguration);

            // User mappings require their configuration and are removed when it is deleted.
            modelBuilder.Entity<UserMapping>()
                .HasRequired(x => x.UserMappingsConfiguration)
                .WithMany()
                .WillCascadeOnDelete();

            // Runs after the custom configuration, keeping EF's default conventions in place for
            // everything not configured above.
            base.OnModelCreating(modelBuilder);
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(SynchronizerDbContext));
    }
}
