/*
 * Contract for posting string data to a URL, asynchronously or synchronously.
 */
namespace synchronizer.Client
{
    public interface IHttpClientWrapper
    {
        void PostAsync(string url, string data);
        void PostSync(string url, string data);
    }
}
