using System.Data.Entity;
using log4net;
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
