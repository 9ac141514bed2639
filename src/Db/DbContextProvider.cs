/*
 * Hands out a SynchronizerDbContext. Whether it is Firebird or SQL CE is decided once, in the
 * static constructor, from the hosting environment, and every GetContext call after that reuses
 * the stored factory.
 */
using log4net;
using synchronizer.Context;
using synchronizer.Domain;

namespace synchronizer.Db
{
    public class DbContextProvider
    {
        #region Logger
        // ReSharper disable once UnusedMember.Local
        private static readonly ILog Log;
        #endregion Logger

        #region Factory

        private delegate SynchronizerDbContext ContextFactory();
        private static readonly ContextFactory ContextFactoryMethod;

        static DbContextProvider()
        {
            Log = LogManager.GetLogger(typeof(DbContextProvider));

            if (SynchronizerEnvironment.IsRunningInAzureWebApp())
            {
                ContextFactoryMethod = () => new Firebird.FirebirdContext();
            }
            else
            {
                // This test runs on each GetContext call. While NaiveSqlCeConnectionPool holds an
                // open connection, the new context is built on it with contextOwnsConnection
                // false, so disposing the context leaves that connection open. Otherwise the
                // context opens its own connection from the SyncProfileContextConnection string.
                ContextFactoryMethod =
                    () =>
                        NaiveSqlCeConnectionPool.HasOpenConnection()
                            ? new SQLCE.SqlCEContext(NaiveSqlCeConnectionPool.GetConnection())
                            : new SQLCE.SqlCEContext();
            }
        }

        #endregion Factory

        public static SynchronizerDbContext GetContext()
        {
            return ContextFactoryMethod();
        }
    }
}
