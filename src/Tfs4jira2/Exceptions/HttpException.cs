using System;
using System.Net;

namespace synchronizer.Tfs4jira2.Exceptions
{
    /// <summary>
    /// An API error that is answered with its own HTTP status code (see GlobalExceptionHandler).
    /// </summary>
    public class HttpException : Exception
    {
        public HttpStatusCode StatusCode { get; }

        public HttpException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
