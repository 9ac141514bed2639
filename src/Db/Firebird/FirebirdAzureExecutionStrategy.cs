/*
 * Hooks into Entity Framework's retry decision so that Firebird connection failures end the
 * process instead of being retried. ShouldRetryOn never asks for a retry. When the exception is an
 * FbException whose SQLSTATE is one of the four connection-class codes accepted by
 * ShouldRestartOn, it first sends an analytics event. It then calls RestartAzureApp, which logs
 * the state and exits with the SQLSTATE as the exit code.
 */
using System;
using System.Data.Entity.Infrastructure;
using FirebirdSql.Data.FirebirdClient;
using log4net;
using synchronizer.Client;
using System.Web.Mvc;

namespace synchronizer.Db.Firebird
{
    public class FirebirdAzureExecutionStrategy : DbExecutionStrategy
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(FirebirdAzureExecutionStrategy));

        protected override bool ShouldRetryOn(Exception exception)
        {
            if(exception == null)
            {
                return false;
            }            
            var fbException = exception as FbException;
            // A non-Firebird exception gives a null SQLSTATE, which ShouldRestartOn rejects.
            var sqlState = fbException?.SQLSTATE;

            if (ShouldRestartOn(sqlState))
            {
                var googleAnalytics = DependencyResolver.Current.GetService(typeof(IGoogleAnalyticsClient)) as IGoogleAnalyticsClient;
                googleAnalytics.SendSynchronousAnonymousEvent("azure errors", "Restarting for sqlState:" + sqlState);
                RestartAzureApp(sqlState);
            }

            // Every path returns false, so a failing operation is never retried and its exception
            // propagates unless the process has already exited.
            return false;
        }

        public virtual void RestartAzureApp(string sqlState)
        {
            Log.Error("Restarting the app due to sqlState:" + sqlState);
            // The SQLSTATE becomes the process exit code; for example, "08006" parses to 8006.
            Environment.Exit(int.Parse(sqlState));            
        }

        public bool ShouldRestartOn(string sqlState)
        {
            if ((sqlState == "08001")
                || (sqlState == "08003")
                || (sqlState == "08006")
                || (sqlState == "08007"))
            {
                return true;
            }
            return false;
        }
    }
}
