/*
 * Configures Entity Framework code-first migrations for the Firebird context and runs a seed step
 * after migrations are applied. The constructor turns off automatic migrations and registers a SQL
 * generator for the Firebird provider. That generator rewrites each add-column statement, using
 * regular expressions to strip two kinds of CAST expressions, and re-emits a statement only when
 * its text changed. Seed first copies legacy passwords into their current properties and saves,
 * then migrates user mapping settings.
 */
using System;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Web.Mvc;
using FirebirdSql.Data.EntityFramework6;
using log4net;
using synchronizer.Domain.scan;
using synchronizer.Tfs4jira2.Migrations.UserMappings;
using synchronizer.Tfs4jira2.Services;

namespace synchronizer.Db.Firebird.Migrations
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity;
    using System.Data.Entity.Migrations;
    using System.Linq;

    internal sealed class Configuration : DbMigrationsConfiguration<synchronizer.Db.Firebird.FirebirdContext>
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Configuration));
        
        public Configuration()
        {
            AutomaticMigrationsEnabled = false;
            MigrationsDirectory = "Db\\Firebird\\Migrations";
            MigrationsNamespace = "synchronizer.Db.Firebird.Migrations";
            // The provider name must equal the connection's provider invariant name, otherwise
            // Entity Framework keeps using its default generator instead of this one.
            SetSqlGenerator("FirebirdSql.Data.FirebirdClient", new FBMigrationSqlGeneratorWithSqlFixes());
        }

        protected override void Seed(FirebirdContext context)
        {
            // Passwords are handled first, and that step calls SaveChanges itself before the user
            // mapping migration starts.
            EncryptPasswords(context);
            MigrateUserFields(context);
        }

        void MigrateUserFields(FirebirdContext context)
        {
            // The as cast gives null when the resolver returns nothing of this type, and that null
            // is then passed on to the migration.
            var jiraUsersProvider = DependencyResolver.Current.GetService(typeof(JiraUsersProvider)) as JiraUsersProvider;
            var userMigration = new UserMappingsConfigurationMigration(context, jiraUsersProvider);
            userMigration.Migrate();
        }
        
        private void EncryptPasswords(FirebirdContext context)
        {
            Log.Info("Updating passwords...");
            
            // ToList loads the matching rows before any are changed; a row is chosen when its
            // ciphered column is null or empty.
            context.Profiles.Where(syncProfile => string.IsNullOrEmpty(syncProfile.CipheredJiraPassword)).ToList().ForEach(syncProfile =>
            {
                Log.Debug($"Updating Jira password for proofile: {syncProfile.Name}");
                syncProfile.JiraPassword = syncProfile.ObsoleteJiraPassword;
                syncProfile.ObsoleteJiraPassword = null;
            });

            context.Profiles.Where(syncProfile => string.IsNullOrEmpty(syncProfile.CipheredTfsPassword)).ToList().ForEach(syncProfile =>
            {
                Log.Debug($"Updating TFS password for proofile: {syncProfile.Name}");
                syncProfile.TfsPassword = syncProfile.ObsoleteTfsPassword;
                syncProfile.ObsoleteTfsPassword = null;
            });

            // Unlike the other passes, only a null ciphered value counts here, and profiles with
            // no legacy directory password are skipped.
            context.Profiles.Where(syncProfile => syncProfile.CipheredCustomAdPassword == null && syncProfile.ObsoleteCustomAdPassword != null).ToList().ForEach(syncProfile =>
            {
                Log.Debug($"Updating directory password for profile: {syncProfile.Name}");
                syncProfile.CustomAdPassword = syncProfile.ObsoleteCustomAdPassword;
                syncProfile.ObsoleteCustomAdPassword = null;
            });

            context.Repositories.Where(repository => string.IsNullOrEmpty(repository.CipheredPassword)).ToList().ForEach(repository =>
            {
                Log.Debug($"Updating repository ({repository.DisplayName}) password");
                repository.Password = repository.ObsoletePassword;
                repository.ObsoletePassword = null;
            });
            
            // One save commits all four passes together.
            context.SaveChanges();
        }
    }

    public class FBMigrationSqlGeneratorWithSqlFixes : FbMigrationSqlGenerator
    {
        protected override IEnumerable<MigrationStatement> Generate(AddColumnOperation operation)
        {
            var generatedSql = base.Generate(operation);
            
            foreach (var statement in generatedSql)
            {
                var fixedSql = statement.Sql;
                
                fixedSql = FixVarcharCastingInSqlString(fixedSql);
                fixedSql = FixSmallintCastingInSqlString(fixedSql);
                
                // Unchanged statements pass through as generated; changed ones are rebuilt as a
                // new statement that still runs inside the migration transaction.
                if (fixedSql.Equals(statement.Sql))
                {
                    yield return statement;
                }
                else
                {
                    yield return Statement(fixedSql, suppressTransaction: false);
                }
            }
        }

        private string FixVarcharCastingInSqlString(string sqlString)
        {
            // The greedy outer groups make one match cover the whole line, so only the last quoted
            // CAST on it is unwrapped. For example, DEFAULT CAST('abc' AS VARCHAR(3)) becomes
            // DEFAULT 'abc'.
            var carchrToReplace = new System.Text.RegularExpressions.Regex(@"(.*)(CAST\([-_a-zA-Z0-9]*)(\'[_a-zA-Z0-8 ]*\')( AS VARCHAR\([0-9]+\)\))(.*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (carchrToReplace.Match(sqlString).Success)
            {
                return carchrToReplace.Replace(sqlString, m => m.Groups[1].ToString() + m.Groups[3] + m.Groups[5] );
            }

            return sqlString;
        }

        private string FixSmallintCastingInSqlString(string sqlString)
        {
            // Groups are prefix, whole cast, number and suffix, so DEFAULT CAST(1 AS SMALLINT)
            // becomes DEFAULT 1.
            var carchrToReplace = new System.Text.RegularExpressions.Regex(@"(.*)(CAST\(([0-9]+) AS SMALLINT\))(.*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (carchrToReplace.Match(sqlString).Success)
            {
                return carchrToReplace.Replace(sqlString, m =>
                {
                    return m.Groups[1] + m.Groups[3].ToString() + m.Groups[4];
                } );
            }
            return sqlString;
        }
    }
}
