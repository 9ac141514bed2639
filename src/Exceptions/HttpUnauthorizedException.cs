namespace synchronizer.Exceptions
{
    /// <summary>
    /// The remote server answered 401 Unauthorized.
    /// </summary>
    public class HttpUnauthorizedException : HttpCommunicationException
    {
        public HttpUnauthorizedException(string message) : base(message)
        {
        }
    }
}
