/*
 * Decides what a caller disposes at the end of a manual-connection scope. Outside the Azure web
 * app, NaiveSqlCeConnectionPool opens that scope. Inside it, the caller gets a no-op disposable.
 */
using System;
using synchronizer.Context;
using synchronizer.Domain;

namespace synchronizer.Db
{
    public class DbConnectionPool
    {
        public static IDisposable CreateManualConnection()
        {
            if (!SynchronizerEnvironment.IsRunningInAzureWebApp())
            {
                return NaiveSqlCeConnectionPool.CreateManualConnection();
            }
            // Hosted database connection is fine. Do nothing.
            return new DoNothing();
        }
    }

    /// <summary>
    /// Returned so callers can use the same using-block in every environment.
    /// </summary>
    internal class DoNothing : IDisposable
    {
        public void Dispose()
        {
        }
    }
}
