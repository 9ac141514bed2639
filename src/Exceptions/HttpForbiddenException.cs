namespace synchronizer.Exceptions
{
    /// <summary>
    /// The remote server answered 403 Forbidden.
    /// </summary>
    public class HttpForbiddenException : HttpCommunicationException
    {
        public HttpForbiddenException(string message) : base(message)
        {
        }
    }
}
