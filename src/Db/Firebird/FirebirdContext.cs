/*
 * An Entity Framework context bound to the embedded-Firebird connection string, which picks up the
 * Azure execution strategy through its DbConfigurationType attribute. The static constructor runs
 * once, before the first use of the type. It registers a migrate-to-latest initializer. When the
 * configured string names the bare default config.fdb with the embedded server type, it also
 * rewrites the relative paths to absolute ones under the site root. Because this happens in the
 * static constructor, the rewrite is in place before any instance reads the connection string.
 */
using System;
using System.Configuration;
using System.Data.Entity;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using log4net;
using synchronizer.Domain;

namespace synchronizer.Db.Firebird
{
    [DbConfigurationType(typeof(FirebirdAzureConfiguration))]
    public class FirebirdContext : SynchronizerDbContext
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FirebirdContext));

        public const string ConnectionName = "SyncProfileContextEmbeddedFirebirdConnection";
        private const string DefaultDbName = "config.fdb";
        private const string EmbeddedServerType = "ServerType=1";

        static FirebirdContext()
        {
            try
            {
                Log.Info("Initializing Firebird database");                
                Database.SetInitializer(new MigrateDatabaseToLatestVersion<FirebirdContext, Migrations.Configuration>());
                ModifyConnectionStringForRelativePathsInEmbeddedDB();
            }
            catch (Exception e)
            {
                Log.Error(e.Message, e);
                // Rethrowing makes the type initializer fail, so later uses of FirebirdContext
                // raise TypeInitializationException instead of running with an unadjusted
                // connection string.
                throw;
            }
        }

        private static void ModifyConnectionStringForRelativePathsInEmbeddedDB()
        {
            var connectionString = WebConfigurationManager.ConnectionStrings[FirebirdContext.ConnectionName];
            var csString = connectionString.ConnectionString;
            if (IsDefaultDbAndRealativePath(csString))
            {
                var serverMappedPath = HostingEnvironment.MapPath("~/");
                Log.Debug($"Firebird defaultDb (config.fdb) with relative path configured, changing to discovered absolute values: {serverMappedPath}");
                // For example, with the site root at C:\site\, "Database=config.fdb" becomes
                // "Database=C:\site\App_Data\config.fdb" and "fbembed.dll" becomes
                // "C:\site\bin\fbembed.dll".
                var newDbConnectionString = csString
                    .Replace("fbembed.dll", $"{serverMappedPath}bin\\fbembed.dll")
                    .Replace(DefaultDbName, $"{serverMappedPath}App_Data\\config.fdb");
                // Connection strings loaded from configuration are read-only; clearing the private
                // _bReadOnly flag by reflection lets the next line replace the value in memory.
                typeof(ConfigurationElement)
                    .GetField("_bReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(connectionString, false);
                connectionString.ConnectionString = newDbConnectionString;
            }
        }

        private static bool IsDefaultDbAndRealativePath(string connectionString)
        {
            // "=config.fdb" matches only a bare file name directly after the equals sign, so a
            // value that already carries a directory path is left unchanged.
            return connectionString.Contains($"={DefaultDbName}") && connectionString.Contains(EmbeddedServerType);
        }

        public FirebirdContext()
            : base(ConnectionName)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Applies a 4000-character maximum length to string properties in the model.
            modelBuilder.Properties<string>().Configure(c => c.HasMaxLength(4000));
            base.OnModelCreating(modelBuilder);
        }
    }
}
