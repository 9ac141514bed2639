using System;

namespace synchronizer.Exceptions
{
    /// <summary>
    /// A remote server (Jira or TFS) could not be talked to or answered with an error.
    /// </summary>
    public class HttpCommunicationException : Exception
    {
        public HttpCommunicationException(string message) : base(message)
        {
        }

        public HttpCommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
