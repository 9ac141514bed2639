/*
 * Posts string bodies through a single HttpClient that is reused for the wrapper's lifetime.
 */
namespace synchronizer.Client
{
    using System.Net.Http;

    using log4net;

    public class HttpClientWrapper : IHttpClientWrapper
    {
        private readonly HttpClient httpClient = new HttpClient();

        private static readonly ILog Log = LogManager.GetLogger(typeof(HttpClientWrapper));

        public void PostAsync(string url, string data)
        {
            var dataContent = new StringContent(data);
            // Starts the post and returns at once, so the response and any failure go unobserved.
            var resultPostAsync = this.httpClient.PostAsync(url, dataContent);
        }

        public void PostSync(string url, string data)
        {
            var dataContent = new StringContent(data);
            var resultPostAsync = this.httpClient.PostAsync(url, dataContent);

            // Blocking on Result waits for the response; a failed request surfaces here as an
            // AggregateException.
            var result = resultPostAsync.Result;
        }
    }
}
