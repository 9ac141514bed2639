using System;

namespace synchronizer.Tfs4jira2.Exceptions
{
    /// <summary>
    /// Connecting or authenticating to the TFS server failed.
    /// </summary>
    public class TfsConnectionException : Exception
    {
        public TfsConnectionException(string message) : base(message)
        {
        }

        public TfsConnectionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
