// Stands in for the TFS / Azure DevOps client library (Microsoft.VisualStudio.Services.WebApi, .Patch, .Patch.Json,
// .Identity, .Graph.Client): the connection, the HTTP client base that talks to the server over REST, identity
// references, JSON Patch documents and the graph users client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Services.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.VisualStudio.Services.WebApi
{
    /// <summary>A connection to one collection URL; clients taken from it share its URL and credentials.</summary>
    public class VssConnection : IDisposable
    {
        private readonly VssCredentials credentials;
        private readonly Dictionary<Type, VssHttpClientBase> clients = new Dictionary<Type, VssHttpClientBase>();
        private Identity.Identity authorizedIdentity;

        public VssConnection(Uri baseUrl, VssCredentials credentials)
        {
            Uri = baseUrl ?? throw new ArgumentNullException(nameof(baseUrl));
            this.credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        }

        public Uri Uri { get; }

        /// <summary>The identity the credentials authenticate as, read from the server's connection data.</summary>
        public Identity.Identity AuthorizedIdentity
        {
            get
            {
                if (authorizedIdentity == null)
                {
                    var rest = new RestTransport(Uri, credentials);
                    var connectionData = rest.SendAsync(HttpMethod.Get, "_apis/connectionData", null, CancellationToken.None)
                        .GetAwaiter().GetResult();
                    authorizedIdentity = connectionData["authorizedUser"]?.ToObject<Identity.Identity>(RestTransport.Serializer);
                }

                return authorizedIdentity;
            }
        }

        /// <summary>One client per type and connection, created on first request.</summary>
        public T GetClient<T>() where T : VssHttpClientBase
        {
            lock (clients)
            {
                if (!clients.TryGetValue(typeof(T), out var client))
                {
                    client = (T)Activator.CreateInstance(typeof(T), Uri, credentials);
                    clients[typeof(T)] = client;
                }

                return (T)client;
            }
        }

        public void Dispose()
        {
            lock (clients)
            {
                foreach (var client in clients.Values)
                {
                    client.Dispose();
                }

                clients.Clear();
            }
        }
    }

    /// <summary>Base of the REST clients: sends authenticated JSON requests relative to the collection URL.</summary>
    public abstract class VssHttpClientBase : IDisposable
    {
        internal RestTransport Rest { get; }

        protected VssHttpClientBase(Uri baseUrl, VssCredentials credentials)
        {
            Rest = new RestTransport(baseUrl, credentials);
        }

        public Uri BaseAddress => Rest.BaseUrl;

        public void Dispose()
        {
            Rest.Dispose();
        }
    }

    /// <summary>The server answered with an error status.</summary>
    public class VssServiceException : Exception
    {
        public VssServiceException(string message) : base(message)
        {
        }

        internal VssServiceException(string message, HttpStatusCode statusCode) : base(message)
        {
            StatusCode = statusCode;
        }

        internal HttpStatusCode StatusCode { get; }
    }

    /// <summary>HTTP plumbing shared by the REST clients and the object model: basic authentication, JSON in and out.</summary>
    internal class RestTransport : IDisposable
    {
        internal static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            DateParseHandling = DateParseHandling.DateTime,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
        };

        internal static readonly JsonSerializer Serializer = JsonSerializer.Create(SerializerSettings);

        private static readonly HttpClient HttpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        private readonly VssCredentials credentials;
        private bool disposed;

        internal RestTransport(Uri baseUrl, VssCredentials credentials)
        {
            var text = baseUrl.AbsoluteUri;
            BaseUrl = new Uri(text.EndsWith("/") ? text : text + "/");
            this.credentials = credentials;
        }

        internal Uri BaseUrl { get; }

        internal string AccountName => credentials?.AccountName;

        internal Task<JToken> SendAsync(HttpMethod method, string relativePath, object body, CancellationToken cancellationToken,
            string contentType = "application/json")
        {
            HttpContent content = null;
            if (body != null)
            {
                content = new StringContent(JsonConvert.SerializeObject(body, SerializerSettings), Encoding.UTF8);
                content.Headers.ContentType = new MediaTypeHeaderValue(contentType) { CharSet = "utf-8" };
            }

            return SendAsync(method, relativePath, content, cancellationToken);
        }

        /// <summary>Sends the request; null when the server answers 404 and allowNotFound is set.</summary>
        internal async Task<JToken> SendAsync(HttpMethod method, string relativePath, HttpContent content, CancellationToken cancellationToken,
            bool allowNotFound = false, Action<HttpResponseMessage> onResponse = null)
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            using (var request = new HttpRequestMessage(method, new Uri(BaseUrl, relativePath)))
            {
                request.Content = content;
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var credential = credentials?.Credential;
                if (credential != null)
                {
                    var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(AccountName + ":" + credential.Password));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", token);
                }

                using (var response = await HttpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
                {
                    var text = response.Content == null ? null : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw new VssUnauthorizedException($"VS30063: You are not authorized to access {BaseUrl}.");
                    }

                    if (response.StatusCode == HttpStatusCode.NotFound && allowNotFound)
                    {
                        return null;
                    }

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new VssServiceException(ErrorMessage(response, text), response.StatusCode);
                    }

                    onResponse?.Invoke(response);

                    return string.IsNullOrWhiteSpace(text) ? JValue.CreateNull() : JToken.Parse(text);
                }
            }
        }

        internal async Task<T> GetAsync<T>(string relativePath, CancellationToken cancellationToken)
        {
            var json = await SendAsync(HttpMethod.Get, relativePath, (HttpContent)null, cancellationToken).ConfigureAwait(false);
            return json.ToObject<T>(Serializer);
        }

        internal async Task<List<T>> GetListAsync<T>(string relativePath, CancellationToken cancellationToken)
        {
            var json = await SendAsync(HttpMethod.Get, relativePath, (HttpContent)null, cancellationToken).ConfigureAwait(false);
            return ValueList<T>(json);
        }

        internal static List<T> ValueList<T>(JToken json)
        {
            var value = json?["value"] as JArray;
            return value == null ? new List<T>() : value.Select(item => item.ToObject<T>(Serializer)).ToList();
        }

        internal static string Escape(string segment)
        {
            return Uri.EscapeDataString(segment ?? string.Empty);
        }

        private static string ErrorMessage(HttpResponseMessage response, string text)
        {
            try
            {
                var message = JToken.Parse(text)?["message"]?.ToString();
                if (!string.IsNullOrEmpty(message))
                {
                    return message;
                }
            }
            catch (Exception)
            {
                // not a JSON error body
            }

            return $"{(int)response.StatusCode} {response.ReasonPhrase}";
        }

        public void Dispose()
        {
            disposed = true;
        }
    }

    /// <summary>A page of results and the token that asks for the next one (null on the last page).</summary>
    public interface IPagedList<T> : IList<T>
    {
        string ContinuationToken { get; }
    }

    internal class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> items, string continuationToken) : base(items)
        {
            ContinuationToken = continuationToken;
        }

        public string ContinuationToken { get; }
    }

    /// <summary>Reference to a user as it appears in identity fields of work items.</summary>
    public class IdentityRef
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string UniqueName { get; set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(UniqueName) ? DisplayName : $"{DisplayName} <{UniqueName}>";
        }
    }

    public static class TaskExtensions
    {
        /// <summary>Waits for the task and rethrows its exception unwrapped.</summary>
        public static void SyncResult(this Task task)
        {
            task.GetAwaiter().GetResult();
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    public enum Operation
    {
        Add,
        Remove,
        Replace,
        Move,
        Copy,
        Test
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    /// <summary>A JSON Patch document: the operations in order.</summary>
    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }

    public class JsonPatchOperation
    {
        [JsonProperty("op")]
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter), typeof(CamelCaseNamingStrategy))]
        public Operation Operation { get; set; }

        [JsonProperty("path")]
        public string Path { get; set; }

        [JsonProperty("from", NullValueHandling = NullValueHandling.Ignore)]
        public string From { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public object Value { get; set; }
    }
}

namespace Microsoft.VisualStudio.Services.Identity
{
    /// <summary>An identity as the server reports it for the authenticated user.</summary>
    public class Identity
    {
        public Guid Id { get; set; }

        /// <summary>Display name; JSON name "customDisplayName" / "providerDisplayName" on the server.</summary>
        [JsonProperty("customDisplayName")]
        public string DisplayName { get; set; }

        /// <summary>The account name (e.g. DOMAIN\user or an e-mail address); "Anonymous" when not authenticated.</summary>
        public string ProviderDisplayName { get; set; }
    }
}

namespace Microsoft.VisualStudio.Services.Graph.Client
{
    using Microsoft.VisualStudio.Services.WebApi;

    public class GraphHttpClient : VssHttpClientBase
    {
        public GraphHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        /// <summary>One page of the users; the continuation token of the response names the next page.</summary>
        public async Task<PagedGraphUsers> ListUsersAsync(IEnumerable<string> subjectTypes = null, string continuationToken = null,
            object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var query = new List<string>();
            if (subjectTypes != null)
            {
                query.Add("subjectTypes=" + RestTransport.Escape(string.Join(",", subjectTypes)));
            }

            if (continuationToken != null)
            {
                query.Add("continuationToken=" + RestTransport.Escape(continuationToken));
            }

            var json = await Rest.SendAsync(HttpMethod.Get, "_apis/graph/users" + (query.Count > 0 ? "?" + string.Join("&", query) : ""),
                (HttpContent)null, cancellationToken).ConfigureAwait(false);
            // The continuation token is read from a continuationToken member of the response body.
            // The client library reads it from the X-MS-ContinuationToken response header instead.
            return new PagedGraphUsers
            {
                GraphUsers = RestTransport.ValueList<GraphUser>(json),
                ContinuationToken = json?["continuationToken"]?.ToObject<List<string>>()
            };
        }
    }

    public class PagedGraphUsers
    {
        public IEnumerable<GraphUser> GraphUsers { get; set; }
        public IEnumerable<string> ContinuationToken { get; set; }
    }

    public class GraphUser
    {
        public string PrincipalName { get; set; }
        public string DisplayName { get; set; }
        public string MailAddress { get; set; }
    }
}
