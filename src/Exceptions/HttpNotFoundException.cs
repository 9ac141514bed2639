namespace synchronizer.Exceptions
{
    /// <summary>
    /// The remote server answered 404 Not Found.
    /// </summary>
    public class HttpNotFoundException : HttpCommunicationException
    {
        public HttpNotFoundException(string message) : base(message)
        {
        }
    }
}
