using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using log4net;
using SqlServerCompact.StandIn;
using synchronizer.Db.SQLCE.Migrations;
using synchronizer.Domain;

namespace synchronizer.Db.SQLCE
{
    /// <summary>
    /// Class <c>SqlCeConfiguration</c> is the Entity Framework configuration for the SQL CE context.
    /// </summary>
    public class SqlCeConfiguration : DbConfiguration
    {
        public SqlCeConfiguration()
        {
            // SQLite stands in for SQL Server Compact (see stubs/SqlCe): its provider, a migrations
            // SQL generator, and the translation of the identity reset used by Seed.
            var services = (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices));
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", services);
            SetProviderServices("System.Data.SQLite.EF6", services);
            SetMigrationSqlGenerator("System.Data.SQLite", () => new SqliteMigrationSqlGenerator());
            SetMigrationSqlGenerator("System.Data.SQLite.EF6", () => new SqliteMigrationSqlGenerator());
            SetProviderFactoryResolver(new SqliteProviderFactoryResolver());
            AddInterceptor(new SqlCeIdentityCommandInterceptor());
        }
    }

    /// <summary>
    /// Class <c>SqlCEContext</c> is the data context for the local SQL CE sync database.
    /// </summary>
    [DbConfigurationType(typeof(SqlCeConfiguration))]
    public class SqlCEContext : SynchronizerDbContext
    {
        #region Logger
        // ReSharper disable once UnusedMember.Local
        private static readonly ILog Log;
        #endregion Logger

        /// <summary>
        /// Sets migrations once per type; a failure is logged and rethrown, which leaves the type
        /// unusable for the process.
        /// </summary>
        static SqlCEContext()
        {
            Log = LogManager.GetLogger(typeof(SqlCEContext));
            try
            {
                Database.SetInitializer(
                    new MigrateDatabaseToLatestVersion<SqlCEContext, Configuration>()); // will migrate to latest Db version
            }
            catch (System.Exception e)
            {
                Log.Error(e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Method <c>SqlCEContext</c> create new connection to local sync database
        /// </summary>
        public SqlCEContext()
            : base("SyncProfileContextConnection")
        {  
            SqlQueryLogging(false);
        }
        
        /// <summary>
        /// Method <c>SqlCEContext</c> allows to replace existing connection to manual and use manual connection only.
        /// </summary>
        public SqlCEContext(System.Data.Common.DbConnection connection)
            : base(connection, false)
        {
            SqlQueryLogging(false);
        }

        /// <summary>
        /// Only acts when enabled; both constructors pass false, so no SQL is logged.
        /// </summary>
        void SqlQueryLogging(bool enable)
        {
            if (enable)
            {
                this.Database.Log = (s) =>
                {
                    var lines = s
                        .Replace("\r", "")
                        .TrimEnd('\n')
                        .Split('\n');
                    foreach (var line in lines)
                    {
                    }
                };
            }
        }
    }
}
