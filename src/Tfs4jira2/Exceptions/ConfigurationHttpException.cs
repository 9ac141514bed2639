using System.Net;

namespace synchronizer.Tfs4jira2.Exceptions
{
    /// <summary>
    /// A configuration API request failed; answered with the given status code.
    /// </summary>
    public class ConfigurationHttpException : HttpException
    {
        public ConfigurationHttpException(HttpStatusCode statusCode, string message) : base(statusCode, message)
        {
        }
    }
}
