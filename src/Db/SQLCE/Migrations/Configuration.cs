/*
 * Migrations configuration for the SQL CE context, with automatic migrations turned off so that
 * only the explicit migrations in the named directory and namespace apply. Seed runs after
 * migrations and does three things in order. First, it resets each listed table's identity so the
 * next Id follows the current maximum. Second, it copies legacy password fields into their current
 * properties, clears the legacy fields and saves. Third, it migrates user-mapping configuration
 * using a JiraUsersProvider taken from the MVC dependency resolver.
 */
using System;
using System.Configuration;
using System.Data.Entity;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using log4net;
using synchronizer.Domain.Entity;
using synchronizer.Domain.scan;
using synchronizer.Tfs4jira2.Migrations.UserMappings;
using synchronizer.Tfs4jira2.Services;

namespace synchronizer.Db.SQLCE.Migrations
{
    internal sealed class Configuration : DbMigrationsConfiguration<SqlCEContext>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
            MigrationsDirectory = @"Db\SQLCE\Migrations";
            // The ContextKey tags this context's rows in the migrations history table, so
            // already-applied migrations are recognised only while it stays the same.
            ContextKey = "synchronizer.migrations.Configuration";
            MigrationsNamespace = "synchronizer.Db.SQLCE.Migrations";
        }

        protected override void Seed(SqlCEContext context)
        {
            // Each lambda casts Id to int? so that Max on an empty table yields null instead of
            // throwing, and that table is then skipped.
            FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(context, "ValueMappings", () => context.ValueMappings.Max(u => (int?)u.Id));
            FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(context, "FieldMappings", () => context.FieldMappings.Max(u => (int?)u.Id));
            FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(context, "SynchronizationErrors", () => context.SynchronizationErrors.Max(u => (int?)u.Id));
            FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(context, "SynchronizationFilters", () => context.SynchronizationFilters.Max(u => (int?)u.Id));
            FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(context, "Synchronizations", () => context.Synchronizations.Max(u => (int?)u.Id));

            EncryptPasswords(context);
            MigrateUserFields(context);
        }

        private void MigrateUserFields(SqlCEContext context)
        {
            // Seed relies on the MVC DependencyResolver being set up at the time migrations run.
            var jiraUsersProvider = DependencyResolver.Current.GetService(typeof(JiraUsersProvider)) as JiraUsersProvider;
            var userFieldsMigration = new UserMappingsConfigurationMigration(context, jiraUsersProvider);
            userFieldsMigration.Migrate();
        }

        private void FixIndentitySeedBrokenAfterFirebirdCompatibilityMigration(SqlCEContext context, string tableName, Func<int?> maxIdProvider)
        {
            // If the highest Id is 41, the identity is reset to start at 42 with a step of 1; an
            // empty table leaves the identity untouched.
            var maxId = maxIdProvider();
            if (maxId != null)
            {
                Log.Info($"Fixing identity next value for {tableName}, new: {maxId + 1}.");
                // EnsureTransaction runs the ALTER TABLE inside a transaction, starting one if
                // none is active.
                context.Database.ExecuteSqlCommand(TransactionalBehavior.EnsureTransaction, $@"ALTER TABLE {tableName} ALTER COLUMN Id IDENTITY ( {maxId + 1}, 1 );");
            }
        }

        private void EncryptPasswords(SqlCEContext context)
        {
            Log.Info("Updating passwords...");
            // Only profiles with a null or empty ciphered Jira password are touched, so profiles
            // that are already migrated are skipped when Seed runs again.
            context.Profiles.Where(syncProfile => string.IsNullOrEmpty(syncProfile.CipheredJiraPassword))
                .ToList()
                .ForEach(syncProfile =>
                {
                    Log.Debug($"Updating Jira password for proofile: {syncProfile.Name}");
                    syncProfile.JiraPassword = syncProfile.ObsoleteJiraPassword;
                    syncProfile.ObsoleteJiraPassword = null;
                });

            context.Profiles.Where(syncProfile => string.IsNullOrEmpty(syncProfile.CipheredTfsPassword))
                .ToList()
                .ForEach(syncProfile =>
                {
                    Log.Debug($"Updating TFS password for proofile: {syncProfile.Name}");
                    syncProfile.TfsPassword = syncProfile.ObsoleteTfsPassword;
                    syncProfile.ObsoleteTfsPassword = null;
                });

            // Unlike the Jira and TFS steps, this step tests for null rather than empty and also
            // requires a legacy value, so profiles without a directory password are left as they
            // are.
            context.Profiles.Where(syncProfile => syncProfile.CipheredCustomAdPassword == null && syncProfile.ObsoleteCustomAdPassword != null)
                .ToList()
                .ForEach(syncProfile =>
                {
                    Log.Debug($"Updating directory password for profile: {syncProfile.Name}");
                    syncProfile.CustomAdPassword = syncProfile.ObsoleteCustomAdPassword;
                    syncProfile.ObsoleteCustomAdPassword = null;
                });

            // Repositories follow the same rule as the Jira and TFS passwords: those with an empty
            // ciphered password take the legacy value, and the legacy field is then cleared.
            context.Repositories.Where(repository => string.IsNullOrEmpty(repository.CipheredPassword))
                .ToList()
                .ForEach(repository =>
                {
                    Log.Debug($"Updating repository ({repository.DisplayName}) password");
                    repository.Password = repository.ObsoletePassword;
                    repository.ObsoletePassword = null;
                });

            // One SaveChanges commits all four groups together.
            context.SaveChanges();
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(Configuration));
    }
}
