// Stands in for the TFS client library (Microsoft.TeamFoundation.Client, .Framework.Client, .Framework.Common,
// Microsoft.TeamFoundation, .Common, .Server): configuration server and project collection connections, the
// catalog, identities and the small helpers src/ calls. The object model talks to the server over REST.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>A connection to the server (configuration server) or to one project collection.</summary>
    public abstract class TfsConnection : IDisposable
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        protected TfsConnection(Uri uri, VssCredentials credentials)
        {
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            Credentials = credentials;
            Rest = new RestTransport(uri, credentials);
        }

        public Uri Uri { get; }

        internal VssCredentials Credentials { get; }

        internal RestTransport Rest { get; }

        /// <summary>The service of the requested type for this connection, created on first request; null when not offered.</summary>
        public object GetService(Type serviceType)
        {
            lock (services)
            {
                if (!services.TryGetValue(serviceType, out var service))
                {
                    service = CreateService(serviceType);
                    services[serviceType] = service;
                }

                return service;
            }
        }

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }

        /// <summary>A REST client of the given type on this connection's URL and credentials.</summary>
        public T GetClient<T>() where T : Microsoft.VisualStudio.Services.WebApi.VssHttpClientBase
        {
            // Each call builds a new client here, whereas the library hands out a client cached on
            // the connection.
            return (T)Activator.CreateInstance(typeof(T), Uri, Credentials);
        }

        internal abstract object CreateService(Type serviceType);

        /// <summary>Reads the authenticated identity; throws TeamFoundationServerUnauthorizedException when the credentials are refused.</summary>
        internal TeamFoundationIdentity ReadAuthorizedIdentity()
        {
            try
            {
                var connectionData = Rest.SendAsync(HttpMethod.Get, "_apis/connectionData", (HttpContent)null, CancellationToken.None)
                    .GetAwaiter().GetResult();
                var user = connectionData["authorizedUser"];
                var identity = TeamFoundationIdentity.FromJson(user);
                if (identity == null || "Anonymous".Equals(identity.UniqueName))
                {
                    throw new TeamFoundationServerUnauthorizedException($"TF30063: You are not authorized to access {Uri}.");
                }

                return identity;
            }
            catch (VssUnauthorizedException e)
            {
                throw new TeamFoundationServerUnauthorizedException($"TF30063: You are not authorized to access {Uri}. {e.Message}");
            }
        }

        public void Dispose()
        {
            Rest.Dispose();
        }
    }

    /// <summary>Connection to the server root, which hosts the project collections.</summary>
    public class TfsConfigurationServer : TfsConnection
    {
        private TeamFoundationIdentity authorizedIdentity;
        private CatalogNode catalogNode;

        public TfsConfigurationServer(Uri serverUri, VssCredentials credentials) : base(serverUri, credentials)
        {
        }

        public void Authenticate()
        {
            authorizedIdentity = ReadAuthorizedIdentity();
        }

        public TeamFoundationIdentity AuthorizedIdentity => authorizedIdentity ?? (authorizedIdentity = ReadAuthorizedIdentity());

        /// <summary>Root node of the server catalog; its children are the project collections.</summary>
        public CatalogNode CatalogNode => catalogNode ?? (catalogNode = new CatalogNode(this, null, new CatalogResource(CatalogResourceTypes.OrganizationalRoot, Uri.ToString())));

        /// <summary>The collection with that instance id, or null when the server has none.</summary>
        public TfsTeamProjectCollection GetTeamProjectCollection(Guid collectionId)
        {
            var collection = ReadCollections().FirstOrDefault(c => c.Id == collectionId);
            if (collection == null)
            {
                return null;
            }

            var baseUri = Uri.AbsoluteUri.TrimEnd('/');
            return new TfsTeamProjectCollection(new Uri(baseUri + "/" + Uri.EscapeDataString(collection.Name)), Credentials, collection.Id,
                Uri.Host + "\\" + collection.Name);
        }

        internal List<CollectionInfo> ReadCollections()
        {
            var json = Rest.SendAsync(HttpMethod.Get, "_apis/projectCollections", (HttpContent)null, CancellationToken.None).GetAwaiter().GetResult();
            return RestTransport.ValueList<CollectionInfo>(json);
        }

        internal override object CreateService(Type serviceType)
        {
            // Every service type gives null here, whereas the library's configuration server
            // offers services such as identity management and the location service.
            return null;
        }

        internal class CollectionInfo
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
        }
    }

    /// <summary>Connection to one project collection.</summary>
    public class TfsTeamProjectCollection : TfsConnection
    {
        private CatalogNode catalogNode;

        /// <summary>
        /// Connections are made here only through TfsConfigurationServer.GetTeamProjectCollection,
        /// whereas the library's class has public constructors that take a collection URL and
        /// credentials.
        /// </summary>
        internal TfsTeamProjectCollection(Uri uri, VssCredentials credentials, Guid instanceId, string name) : base(uri, credentials)
        {
            InstanceId = instanceId;
            Name = name;
        }

        public Guid InstanceId { get; }

        /// <summary>Display name as server\collection.</summary>
        public string Name { get; }

        /// <summary>The collection's catalog node; its children are the team projects.</summary>
        public CatalogNode CatalogNode => catalogNode ?? (catalogNode = new CatalogNode(this, null,
            new CatalogResource(CatalogResourceTypes.ProjectCollection, Name.Substring(Name.LastIndexOf('\\') + 1),
                new Dictionary<string, string> { { "InstanceId", InstanceId.ToString() } })));

        public void EnsureAuthenticated()
        {
            ReadAuthorizedIdentity();
        }

        internal override object CreateService(Type serviceType)
        {
            if (serviceType == typeof(WorkItemTracking.Client.WorkItemStore))
            {
                return new WorkItemTracking.Client.WorkItemStore(this);
            }

            if (serviceType == typeof(VersionControl.Client.VersionControlServer))
            {
                return new VersionControl.Client.VersionControlServer(this);
            }

            if (serviceType == typeof(Build.Client.IBuildServer))
            {
                return new Build.Client.BuildServer(this);
            }

            if (serviceType == typeof(IIdentityManagementService))
            {
                return new IdentityManagementService(this);
            }

            // Only the four service types above are offered, and any other type gives null, which
            // GetService then caches. The library's collection offers many more services, such as
            // common structure and linking.
            return null;
        }
    }
}

namespace Microsoft.TeamFoundation.Framework.Client
{
    using Microsoft.TeamFoundation.Client;

    /// <summary>A node of the server catalog (server root, project collection or team project).</summary>
    public class CatalogNode
    {
        private readonly TfsConnection connection;

        internal CatalogNode(TfsConnection connection, CatalogNode parent, CatalogResource resource)
        {
            this.connection = connection;
            ParentNode = parent;
            Resource = resource;
        }

        public CatalogNode ParentNode { get; }

        public CatalogResource Resource { get; }

        /// <summary>Child nodes of the given resource types (collections under the root, team projects under a collection).</summary>
        public ReadOnlyCollection<CatalogNode> QueryChildren(IEnumerable<Guid> resourceTypes, bool recurse, CatalogQueryOptions queryOptions)
        {
            // queryOptions is ignored here. Recursion reaches team projects only from the server
            // root, one collection at a time, and a collection node returns children only when
            // TeamProject is requested. The library runs a catalog service query for any node and
            // resource type instead.
            var types = resourceTypes.ToList();
            var result = new List<CatalogNode>();
            if (connection is TfsConfigurationServer server && Resource.ResourceType == CatalogResourceTypes.OrganizationalRoot)
            {
                foreach (var collection in server.ReadCollections())
                {
                    var node = new CatalogNode(server, this, new CatalogResource(CatalogResourceTypes.ProjectCollection, collection.Name,
                        new Dictionary<string, string> { { "InstanceId", collection.Id.ToString() } }));
                    if (types.Contains(CatalogResourceTypes.ProjectCollection))
                    {
                        result.Add(node);
                    }

                    if (recurse && types.Contains(CatalogResourceTypes.TeamProject))
                    {
                        var collectionConnection = server.GetTeamProjectCollection(collection.Id);
                        result.AddRange(collectionConnection.CatalogNode.QueryChildren(types, false, queryOptions));
                    }
                }
            }
            else if (connection is TfsTeamProjectCollection && Resource.ResourceType == CatalogResourceTypes.ProjectCollection
                     && types.Contains(CatalogResourceTypes.TeamProject))
            {
                var json = connection.Rest.SendAsync(HttpMethod.Get, "_apis/projects", (HttpContent)null, CancellationToken.None).GetAwaiter().GetResult();
                foreach (var project in (json["value"] as JArray) ?? new JArray())
                {
                    result.Add(new CatalogNode(connection, this, new CatalogResource(CatalogResourceTypes.TeamProject, (string)project["name"],
                        new Dictionary<string, string> { { "ProjectId", (string)project["id"] }, { "ProjectName", (string)project["name"] } })));
                }
            }

            return result.AsReadOnly();
        }
    }

    public class CatalogResource
    {
        internal CatalogResource(Guid resourceType, string displayName, IDictionary<string, string> properties = null)
        {
            ResourceType = resourceType;
            DisplayName = displayName;
            Properties = properties ?? new Dictionary<string, string>();
        }

        internal Guid ResourceType { get; }

        public string DisplayName { get; }

        public IDictionary<string, string> Properties { get; }
    }

    public interface IIdentityManagementService
    {
        /// <summary>The single identity matching the value, null when none matches; MultipleIdentitiesFoundException when several do.</summary>
        TeamFoundationIdentity ReadIdentity(IdentitySearchFactor factor, string factorValue, MembershipQuery queryMembership, ReadIdentityOptions readOptions);
    }

    internal class IdentityManagementService : IIdentityManagementService
    {
        private readonly TfsConnection connection;

        internal IdentityManagementService(TfsConnection connection)
        {
            this.connection = connection;
        }

        public TeamFoundationIdentity ReadIdentity(IdentitySearchFactor factor, string factorValue, MembershipQuery queryMembership,
            ReadIdentityOptions readOptions)
        {
            // readOptions is ignored here, whereas the library sends it with the identity request.
            var path = $"_apis/identities?searchFilter={factor}&filterValue={RestTransport.Escape(factorValue)}&queryMembership={queryMembership}";
            var json = connection.Rest.SendAsync(HttpMethod.Get, path, (HttpContent)null, CancellationToken.None).GetAwaiter().GetResult();
            var identities = ((json["value"] as JArray) ?? new JArray()).Select(TeamFoundationIdentity.FromJson).ToArray();
            if (identities.Length > 1)
            {
                throw new MultipleIdentitiesFoundException(factorValue, identities);
            }

            return identities.FirstOrDefault();
        }
    }

    public class TeamFoundationIdentity
    {
        private readonly IDictionary<string, object> properties;

        internal TeamFoundationIdentity(string uniqueName, string displayName, IDictionary<string, object> properties)
        {
            UniqueName = uniqueName;
            DisplayName = displayName;
            this.properties = properties ?? new Dictionary<string, object>();
        }

        public string UniqueName { get; }

        public string DisplayName { get; }

        /// <summary>An extended property such as "Mail"; null when the identity has none.</summary>
        public object GetProperty(string name)
        {
            return properties.TryGetValue(name, out var value) ? value : null;
        }

        /// <summary>From the server's identity JSON: providerDisplayName (account), customDisplayName (display name), properties.</summary>
        internal static TeamFoundationIdentity FromJson(JToken json)
        {
            if (json == null || json.Type != JTokenType.Object)
            {
                return null;
            }

            var properties = new Dictionary<string, object>();
            foreach (var property in (json["properties"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
            {
                var value = property.Value is JObject wrapped && wrapped["$value"] != null ? wrapped["$value"] : property.Value;
                properties[property.Name] = value.Type == JTokenType.Null ? null : value.ToString();
            }

            var uniqueName = (string)json["providerDisplayName"];
            var displayName = (string)json["customDisplayName"] ?? uniqueName;
            return new TeamFoundationIdentity(uniqueName, displayName, properties);
        }
    }

    public class MultipleIdentitiesFoundException : Exception
    {
        internal MultipleIdentitiesFoundException(string factorValue, TeamFoundationIdentity[] matchingIdentities)
            : base($"TF14045: The identity {factorValue} is ambiguous: {string.Join(", ", matchingIdentities.Select(i => i.UniqueName))}.")
        {
            MatchingIdentities = matchingIdentities;
        }

        public TeamFoundationIdentity[] MatchingIdentities { get; }
    }
}

namespace Microsoft.TeamFoundation.Framework.Common
{
    public static class CatalogResourceTypes
    {
        public static readonly Guid OrganizationalRoot = new Guid("69a51c5e-c093-447e-a177-a09e5a5d2fe4");
        public static readonly Guid ProjectCollection = new Guid("26338d9e-d437-44aa-91f2-55880a328b54");
        public static readonly Guid TeamProject = new Guid("48577a4a-801e-412c-b8ae-cf7ef3529616");
    }

    public enum CatalogQueryOptions
    {
        None = 0,
        ExpandDependencies = 1,
        IncludeParents = 2
    }

    public enum IdentitySearchFactor
    {
        AccountName = 0,
        DisplayName = 1,
        AdministratorsGroup = 2,
        Identifier = 3,
        MailAddress = 4,
        General = 5,
        Alias = 6
    }

    public enum MembershipQuery
    {
        None = 0,
        Direct = 1,
        Expanded = 2
    }

    [Flags]
    public enum ReadIdentityOptions
    {
        None = 0,
        IncludeReadFromSource = 1,
        TrueSid = 2,
        ExtendedProperties = 4
    }
}

namespace Microsoft.TeamFoundation
{
    /// <summary>The server refused the credentials.</summary>
    public class TeamFoundationServerUnauthorizedException : Exception
    {
        public TeamFoundationServerUnauthorizedException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.TeamFoundation.Common
{
    public static class TFCommonUtil
    {
        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }

    public static class CommonExtensions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }
    }
}

namespace Microsoft.TeamFoundation.Server
{
    // src/ imports this namespace but uses nothing from it.
    internal static class NamespacePlaceholder
    {
    }
}
