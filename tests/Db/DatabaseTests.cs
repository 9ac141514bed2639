/*
 * Tests that run the entity types and SyncProfileService against one temporary database, set up by
 * the first constructor call and shared by all tests. Each test saves its own profile through
 * SaveProfile under a new Guid, so tests do not see each other's rows. Each test then checks the
 * results through fresh DbContextProvider contexts or raw SQL. The Seed test re-runs the
 * migrations configuration, which must have no pending migrations, so that Update only runs Seed.
 */
using System;
using System.Data.Entity.Migrations;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using synchronizer.Db;
using synchronizer.Db.SQLCE;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using Xunit;

namespace synchronizer.Tests
{
    /// <summary>
    /// The embedded database (SQLite standing in for SQL Server Compact): created by the
    /// migrations on first use, profiles with field / value mappings and filters saved and read
    /// back, cascade on delete, and Seed (identity reset, password ciphering, user mapping
    /// migration) on a database that holds rows. Needs the SyncProfileContextConnection
    /// connection string in the test assembly's config.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this lock and the static field below make
        /// the setup run only once; later constructors return at the null check.
        /// </summary>
        private static readonly object Lock = new object();
        private static ApplicationSettingsService settingsService;

        public DatabaseTests()
        {
            lock (Lock)
            {
                if (settingsService != null)
                {
                    return;
                }
                // One database per test run: EF initializes a database once per AppDomain.
                var dataDirectory = Path.Combine(Path.GetTempPath(), "synchronizer-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dataDirectory);
                // Connection strings that use |DataDirectory| resolve against this AppDomain
                // value, so it must be set before any test opens a context.
                AppDomain.CurrentDomain.SetData("DataDirectory", dataDirectory);
                settingsService = new ApplicationSettingsService { SyncProfileService = new SyncProfileService() };
                // The resolver returns the shared settings service only for
                // IApplicationSettingsService and null for any other type. The second delegate
                // gives an empty list to every request for a list of services.
                DependencyResolver.SetResolver(t => t == typeof(IApplicationSettingsService) ? settingsService : null, t => new object[0]);
            }
        }

        /// <summary>
        /// Builds one profile with one field mapping, two value mappings and one filter. The field
        /// mapping is added before service.Add so it is saved with the profile. The value mappings
        /// and the filter are then added through the service against the saved profile.
        /// </summary>
        private static SyncProfile SaveProfile(SyncProfileService service)
        {
            var profile = new SyncProfile(Guid.NewGuid())
            {
                Name = "profile", JiraUrl = "http://jira.invalid", JiraUser = "ju", TfsUrl = "http://tfs.invalid", TfsUser = "tu",
                SyncInterval = 5, SyncDirection = 3
            };
            profile.JiraPassword = "jira-secret";
            profile.TfsPassword = "tfs-secret";
            profile.CustomAdPassword = "ad-secret";
            // IsIssueTypeMapping is later asserted true for this mapping with its MappingMode of
            // 2.
            var mapping = new FieldMapping { JiraField = "issuetype", TfsField = "System.WorkItemType", MappingMode = 2 };
            profile.FieldMappings.Add(mapping);
            service.Add(profile);
            service.AddValueMappingToMapping(profile, mapping, "Bug", "Bug");
            service.AddValueMappingToMapping(profile, mapping, "Story", "User Story");
            service.AddSynchronizationFilter(profile, new SynchronizationFilter
            {
                Type = FilterType.Jira, FieldId = "priority", FieldName = "Priority", FieldValue = "High", Operator = FilterOperator.Equals
            });
            return profile;
        }

        [Fact]
        public void ProfileWithMappingsAndFiltersIsSavedAndReadBack()
        {
            var service = new SyncProfileService();
            var saved = SaveProfile(service);

            using (var context = DbContextProvider.GetContext())
            {
                var profile = context.Profiles.Single(p => p.Guid == saved.Guid);
                Assert.Equal("jira-secret", profile.JiraPassword);
                Assert.Equal("tfs-secret", profile.TfsPassword);
                // The plain password is read back through the property, but the ciphered column
                // must hold something else.
                Assert.NotEqual("jira-secret", profile.CipheredJiraPassword);
                Assert.Equal("ad-secret", profile.CustomAdPassword);
                // The directory password comes back through CustomAdPassword, yet its own column
                // stays NULL.
                Assert.Null(context.Database.SqlQuery<string>("SELECT CustomAdPassword FROM SyncProfiles WHERE Guid = @p0", saved.Guid.ToString()).Single());
                var mapping = profile.FieldMappings.Single();
                Assert.True(mapping.IsIssueTypeMapping);
                // Sorting makes the check independent of the order the rows come back in.
                Assert.Equal(new[] { "Bug", "User Story" }, mapping.ValueMappings.Select(v => v.TfsValue).OrderBy(v => v));
                Assert.Equal(FilterOperator.Equals, profile.SynchronizationFilters.Single().Operator);
            }
        }

        [Fact]
        public void DeletingAProfileDeletesItsMappingsValuesAndFilters()
        {
            var service = new SyncProfileService();
            var saved = SaveProfile(service);
            int mappingId;
            using (var context = DbContextProvider.GetContext())
            {
                // The mapping Id is read before the delete because afterwards nothing links it to
                // the profile.
                mappingId = context.Profiles.Single(p => p.Guid == saved.Guid).FieldMappings.Single().Id;
            }

            using (var context = DbContextProvider.GetContext())
            {
                // Children are not loaded: the database's cascade removes them.
                context.Profiles.Remove(context.Profiles.Single(p => p.Guid == saved.Guid));
                context.SaveChanges();
            }

            using (var context = DbContextProvider.GetContext())
            {
                Assert.False(context.Profiles.Any(p => p.Guid == saved.Guid));
                Assert.False(context.FieldMappings.Any(m => m.Id == mappingId));
                // Raw SQL counts the child rows by foreign-key column, so the check needs no
                // entity navigation.
                Assert.Equal(0, context.Database.SqlQuery<int>("SELECT COUNT(*) FROM ValueMappings WHERE FieldMapping_Id = @p0", mappingId).Single());
                Assert.Equal(0, context.Database.SqlQuery<int>("SELECT COUNT(*) FROM SynchronizationFilters WHERE SyncProfile_Guid = @p0", saved.Guid.ToString()).Single());
            }
        }

        [Fact]
        public void SeedPassesOnADatabaseWithRows()
        {
            var service = new SyncProfileService();
            var saved = SaveProfile(service);
            using (var context = DbContextProvider.GetContext())
            {
                // A directory password stored in plain text, as before it was ciphered.
                context.Database.ExecuteSqlCommand("UPDATE SyncProfiles SET CustomAdPassword = @p0, CipheredCustomAdPassword = NULL WHERE Guid = @p1", "ad-plain", saved.Guid.ToString());
            }

            // Runs the migrations configuration again, as a restart does: nothing to migrate,
            // then Seed with its identity reset on tables that hold rows.
            var configurationType = typeof(SqlCEContext).Assembly.GetType("synchronizer.Db.SQLCE.Migrations.Configuration");
            // Passing true lets Activator use a non-public constructor of the configuration type
            // found by name.
            var configuration = (DbMigrationsConfiguration)Activator.CreateInstance(configurationType, true);
            var migrator = new DbMigrator(configuration);
            Assert.Empty(migrator.GetPendingMigrations());
            migrator.Update();

            using (var context = DbContextProvider.GetContext())
            {
                var maxId = context.ValueMappings.Max(v => v.Id);
                // The seq value in sqlite_sequence holds the last value AUTOINCREMENT handed out
                // for the table. If it equals the highest Id, for example 7, the next row gets 8.
                var next = context.Database.SqlQuery<long>("SELECT seq FROM sqlite_sequence WHERE name = 'ValueMappings'").Single();
                Assert.Equal(maxId, next);
                var profile = context.Profiles.Single(p => p.Guid == saved.Guid);
                Assert.NotNull(profile.UserMappingsConfigurationId);
                // After Seed, the plain-text value must still read back through CustomAdPassword,
                // and ObsoleteCustomAdPassword must be null.
                Assert.Equal(("ad-plain", (string)null), (profile.CustomAdPassword, profile.ObsoleteCustomAdPassword));
            }
        }

        [Fact]
        public void SqlCeIdentityResetSetsTheNextId()
        {
            var service = new SyncProfileService();
            var saved = SaveProfile(service);
            using (var context = DbContextProvider.GetContext())
            {
                // Leaves a gap above the current rows. For example, with a highest Id of 9 the
                // next Id is set to 59.
                var next = context.ValueMappings.Max(v => v.Id) + 50;
                context.Database.ExecuteSqlCommand($"ALTER TABLE ValueMappings ALTER COLUMN Id IDENTITY ( {next}, 1 );");
                var mapping = context.Profiles.Single(p => p.Guid == saved.Guid).FieldMappings.Single();
                service.AddValueMappingToMapping(saved, mapping, "Task", "Task");
                // The value mapping inserted after the reset must take exactly the chosen Id, for
                // example 59, so the highest Id equals next.
                Assert.Equal(next, context.ValueMappings.Max(v => v.Id));
            }
        }
    }
}
