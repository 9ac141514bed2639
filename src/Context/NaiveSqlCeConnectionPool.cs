using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure.DependencyResolution;
using synchronizer.Db.SQLCE;

namespace synchronizer.Context
{
    /// <summary>
    /// Keeps one open connection to the embedded database per thread while a manual connection is
    /// held, so the contexts created on that thread share it instead of opening their own. Nested
    /// holders on one thread share the connection; it is closed when the last one is disposed.
    /// </summary>
    public static class NaiveSqlCeConnectionPool
    {
        private const string ConnectionName = "SyncProfileContextConnection";

        [ThreadStatic]
        private static DbConnection connection;

        [ThreadStatic]
        private static int holders;

        /// <summary>
        /// Dispose the result to release the connection.
        /// </summary>
        public static IDisposable CreateManualConnection()
        {
            if (connection == null)
            {
                var newConnection = CreateConnection();
                newConnection.Open();
                connection = newConnection;
            }
            holders++;
            return new Holder();
        }

        public static bool HasOpenConnection()
        {
            return connection != null && connection.State == ConnectionState.Open;
        }

        public static DbConnection GetConnection()
        {
            return connection;
        }

        private static DbConnection CreateConnection()
        {
            var settings = ConfigurationManager.ConnectionStrings[ConnectionName];
            if (settings == null)
            {
                throw new ConfigurationErrorsException($"Connection string {ConnectionName} is missing");
            }
            // The provider is the one registered by the context's DbConfiguration.
            DbConfiguration.LoadConfiguration(typeof(SqlCEContext));
            var factory = DbConfiguration.DependencyResolver.GetService<DbProviderFactory>(settings.ProviderName);
            var newConnection = factory.CreateConnection();
            newConnection.ConnectionString = settings.ConnectionString;
            return newConnection;
        }

        private static void Release()
        {
            holders--;
            if (holders == 0 && connection != null)
            {
                connection.Dispose();
                connection = null;
            }
        }

        private sealed class Holder : IDisposable
        {
            private bool disposed;

            public void Dispose()
            {
                if (!disposed)
                {
                    disposed = true;
                    Release();
                }
            }
        }
    }
}
