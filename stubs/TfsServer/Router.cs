// Stands in for a TFS / Azure DevOps server: URL layout, authentication and the routes (REST, git, TFVC, the
// collection page and About page). Paths: /{virtualDirectory}[/{collection}[/{project}]]/_apis/... ; a request to
// the server root's _apis without a collection goes to the first collection (as an Azure DevOps organization URL does).
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TfsServer
{
    internal class Router
    {
        private readonly ServerState state;
        private readonly string processId = Guid.NewGuid().ToString();

        public Router(ServerState state)
        {
            this.state = state;
        }

        private class Scope
        {
            public string ServerUrl;
            public string CollectionUrl;
            public Collection Collection;
            public bool CollectionNamed;
            public Project Project;
            public User User;
            public HttpContext Context;
            public string[] Api;

            public string Query(string name) => Context.Request.Query[name].FirstOrDefault();
            public int? IntQuery(string name) => int.TryParse(Query(name), out var v) ? v : (int?)null;
        }

        public async Task Handle(HttpContext context)
        {
            context.Response.Headers["X-TFS-ProcessId"] = processId;
            try
            {
                JsonNode result;
                lock (state.Lock)
                {
                    result = Dispatch(context, out var handled);
                    if (handled)
                    {
                        return;
                    }
                }

                await Write(context, 200, result);
            }
            catch (ApiError e)
            {
                // A real server's error body also carries typeName, innerException and eventId.
                // This stub sends only $id, message, typeKey and an errorCode of zero, and the 500
                // case below does the same.
                await Write(context, e.Status, new JsonObject { ["$id"] = "1", ["message"] = e.Message, ["typeKey"] = "StandInException", ["errorCode"] = 0 });
            }
            catch (Exception e) when (!context.Response.HasStarted)
            {
                Console.Error.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString}: {e}");
                await Write(context, 500, new JsonObject { ["$id"] = "1", ["message"] = e.Message, ["typeKey"] = e.GetType().Name, ["errorCode"] = 0 });
            }
        }

        private static Task Write(HttpContext context, int status, JsonNode json)
        {
            context.Response.StatusCode = status;
            if (json == null || HttpMethods.IsHead(context.Request.Method))
            {
                return Task.CompletedTask;
            }

            context.Response.ContentType = "application/json; charset=utf-8";
            return context.Response.WriteAsync(json.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));
        }

        /// <summary>The JSON answer; handled is set when the response was written here (pages, files, challenges).</summary>
        private JsonNode Dispatch(HttpContext context, out bool handled)
        {
            handled = false;
            var request = context.Request;
            var origin = $"{request.Scheme}://{request.Host}";
            var prefix = string.IsNullOrEmpty(state.VirtualDirectory) ? "" : "/" + state.VirtualDirectory;
            var path = request.Path.Value ?? "/";
            if (prefix.Length > 0 && !(path.Equals(prefix, StringComparison.OrdinalIgnoreCase) || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ApiError(404, $"No TFS at {path}; the server root is {origin}{prefix}.");
            }

            var segments = path.Substring(prefix.Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
            var apiIndex = Array.FindIndex(segments, s => s.Equals("_apis", StringComparison.OrdinalIgnoreCase) || s.Equals("_home", StringComparison.OrdinalIgnoreCase));
            var scopeSegments = apiIndex < 0 ? segments : segments.Take(apiIndex).ToArray();
            var scope = ResolveScope(origin + prefix, scopeSegments);
            scope.Context = context;
            scope.User = Authenticate(request);

            if (apiIndex < 0)
            {
                // The collection or server page: without credentials the challenge, with them a plain page.
                if (scope.User == null)
                {
                    Challenge(context, true, ErrorPage());
                }
                else
                {
                    Page(context, 200, $"<html><head><title>Team Foundation Server</title></head><body>{scope.CollectionUrl}</body></html>");
                }

                handled = true;
                return null;
            }

            if (scope.User == null)
            {
                Challenge(context, false, "");
                handled = true;
                return null;
            }

            var api = segments.Skip(apiIndex).ToArray();
            if (api[0].Equals("_home", StringComparison.OrdinalIgnoreCase))
            {
                if (api.Length == 2 && api[1].Equals("About", StringComparison.OrdinalIgnoreCase))
                {
                    Page(context, 200, $"<html><head><title>About</title></head><body><h1>Team Foundation Server</h1><p>Version {state.Version}</p></body></html>");
                    handled = true;
                    return null;
                }

                throw new ApiError(404, "Page not found.");
            }

            scope.Api = api.Skip(1).ToArray();
            return Api(scope, request.Method, out handled);
        }

        private Scope ResolveScope(string serverUrl, string[] segments)
        {
            var scope = new Scope { ServerUrl = serverUrl };
            var defaultCollection = state.Collections.FirstOrDefault(c => c.Name.Equals("DefaultCollection", StringComparison.OrdinalIgnoreCase)) ?? state.Collections.First();
            if (segments.Length == 0)
            {
                scope.Collection = defaultCollection;
                scope.CollectionUrl = serverUrl;
                return scope;
            }

            var collection = state.Collections.FirstOrDefault(c => c.Name.Equals(segments[0], StringComparison.OrdinalIgnoreCase));
            if (collection != null)
            {
                scope.Collection = collection;
                scope.CollectionNamed = true;
                // A hosted (cloud) server names its default collection by the server URL, as an organization URL does.
                scope.CollectionUrl = state.Deployment == "cloud" && collection == defaultCollection ? serverUrl : serverUrl + "/" + Uri.EscapeDataString(collection.Name);
                if (segments.Length == 2)
                {
                    scope.Project = collection.Project(segments[1]) ?? throw new ApiError(404, $"TF200016: The project {segments[1]} does not exist.");
                }
                else if (segments.Length > 2)
                {
                    throw new ApiError(404, "Not found.");
                }

                return scope;
            }

            if (segments.Length == 1 && defaultCollection.Project(segments[0]) != null)
            {
                scope.Collection = defaultCollection;
                scope.CollectionUrl = serverUrl;
                scope.Project = defaultCollection.Project(segments[0]);
                return scope;
            }

            throw new ApiError(404, $"TF400813: The collection or project {string.Join("/", segments)} does not exist.");
        }

        /// <summary>
        /// Only Basic credentials are checked here. A real on-premises server also accepts the
        /// Negotiate and NTLM schemes that Challenge offers on pages, as well as bearer tokens, and
        /// this stub recognizes none of them.
        /// </summary>
        private User Authenticate(HttpRequest request)
        {
            var header = request.Headers.Authorization.FirstOrDefault();
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                return null;
            }

            var colon = decoded.IndexOf(':');
            var name = colon < 0 ? decoded : decoded.Substring(0, colon);
            var password = colon < 0 ? "" : decoded.Substring(colon + 1);
            return state.Users.FirstOrDefault(u => u.Matches(name) && (password == u.Password || (u.Token != null && password == u.Token)))
                   ?? (name.Length == 0 ? state.Users.FirstOrDefault(u => u.Token != null && password == u.Token) : null);
        }

        /// <summary>401: a server deployment offers Windows authentication on its pages, a hosted one does not; the APIs offer Basic.</summary>
        private void Challenge(HttpContext context, bool page, string body)
        {
            var schemes = new List<string>();
            if (page)
            {
                schemes.Add("Bearer");
                if (state.Deployment == "server")
                {
                    schemes.Add("Negotiate");
                    schemes.Add("NTLM");
                }
            }

            schemes.Add($"Basic realm=\"{context.Request.Host.Host}\"");
            context.Response.Headers["WWW-Authenticate"] = new Microsoft.Extensions.Primitives.StringValues(schemes.ToArray());
            Page(context, 401, body);
        }

        private string ErrorPage()
        {
            var major = state.Version.Split('.')[0];
            return "<html><head><title>TF400813: Resource not available for anonymous access. Client authentication required.</title></head><body>"
                   + "<h1>401 - Unauthorized</h1><p>TF400813: Resource not available for anonymous access. Client authentication required.</p>"
                   + $"<!-- C:\\Program Files\\Microsoft Team Foundation Server {major}.0\\Application Tier\\Web Services\\web.config -->"
                   + "</body></html>";
        }

        private static void Page(HttpContext context, int status, string html)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/html; charset=utf-8";
            if (!HttpMethods.IsHead(context.Request.Method) && html.Length > 0)
            {
                var bytes = Encoding.UTF8.GetBytes(html);
                context.Response.Body.WriteAsync(bytes, 0, bytes.Length).GetAwaiter().GetResult();
            }
        }

        private static bool Is(string[] api, int index, string name) => api.Length > index && api[index].Equals(name, StringComparison.OrdinalIgnoreCase);

        private JsonNode Api(Scope scope, string method, out bool handled)
        {
            handled = false;
            var api = scope.Api;
            var get = HttpMethods.IsGet(method);
            if (Is(api, 0, "connectionData") && get)
            {
                // The real connectionData answer also carries locationServiceData with the
                // service's access mappings, along with other deployment details. This stub gives
                // only the two users, the instance id and the deployment type.
                return new JsonObject
                {
                    ["authenticatedUser"] = Identity(scope.User),
                    ["authorizedUser"] = Identity(scope.User),
                    ["instanceId"] = (scope.CollectionNamed ? scope.Collection.Id : state.InstanceId).ToString(),
                    ["deploymentType"] = state.Deployment == "server" ? "onPremises" : "hosted"
                };
            }

            if (Is(api, 0, "projectCollections") && get)
            {
                var collections = state.Collections.Select(c => (JsonNode)new JsonObject
                {
                    ["id"] = c.Id.ToString(), ["name"] = c.Name, ["url"] = $"{scope.ServerUrl}/_apis/projectCollections/{c.Id}", ["state"] = "Started"
                });
                if (api.Length == 2)
                {
                    return state.Collections.Where(c => c.Id.ToString().Equals(api[1], StringComparison.OrdinalIgnoreCase) || c.Name.Equals(api[1], StringComparison.OrdinalIgnoreCase))
                        .Select(c => collections.ElementAt(state.Collections.IndexOf(c))).FirstOrDefault() ?? throw new ApiError(404, $"The collection {api[1]} does not exist.");
                }

                return List(collections);
            }

            if (Is(api, 0, "projects") && get)
            {
                var projects = scope.Collection.Projects.Select(p => (JsonNode)ProjectJson(scope, p));
                if (api.Length == 2)
                {
                    var project = scope.Collection.Project(api[1]) ?? throw new ApiError(404, $"TF200016: The project {api[1]} does not exist.");
                    return ProjectJson(scope, project);
                }

                return List(projects);
            }

            if (Is(api, 0, "graph") && Is(api, 1, "users") && get)
            {
                return List(state.Users.Select(u => (JsonNode)new JsonObject
                {
                    ["subjectKind"] = "user",
                    ["principalName"] = u.AccountName,
                    ["displayName"] = u.DisplayName,
                    ["mailAddress"] = u.Mail,
                    ["origin"] = state.Deployment == "server" ? "ad" : "aad",
                    ["descriptor"] = "u." + u.Id.ToString("N"),
                    ["url"] = $"{scope.CollectionUrl}/_apis/graph/users/u.{u.Id:N}"
                }));
            }

            if (Is(api, 0, "identities") && get)
            {
                var filter = scope.Query("searchFilter") ?? "General";
                var value = scope.Query("filterValue") ?? "";
                IEnumerable<User> users;
                switch (filter.ToLowerInvariant())
                {
                    case "accountname":
                        users = state.Users.Where(u => u.AccountName.Equals(value, StringComparison.OrdinalIgnoreCase)
                                                       || (!value.Contains('\\') && u.Matches(value) && !string.Equals(u.Mail, value, StringComparison.OrdinalIgnoreCase)));
                        break;
                    case "displayname":
                        users = state.Users.Where(u => u.DisplayName.Equals(value, StringComparison.OrdinalIgnoreCase));
                        break;
                    case "mailaddress":
                        users = state.Users.Where(u => string.Equals(u.Mail, value, StringComparison.OrdinalIgnoreCase));
                        break;
                    default:
                        users = state.Users.Where(u => u.Matches(value) || u.DisplayName.Equals(value, StringComparison.OrdinalIgnoreCase));
                        break;
                }

                return List(users.Select(u => (JsonNode)Identity(u)));
            }

            if (Is(api, 0, "wit"))
            {
                return Wit(scope, method, out handled);
            }

            if (Is(api, 0, "tfvc") && Is(api, 1, "changesets") && get)
            {
                return Tfvc(scope);
            }

            if (Is(api, 0, "build") && Is(api, 1, "serverVersion") && get)
            {
                // Stand-in route: the object model reads the build server version here.
                return new JsonObject { ["version"] = state.BuildServerVersion };
            }

            if (Is(api, 0, "git") && Is(api, 1, "repositories") && get)
            {
                return Git(scope);
            }

            throw new ApiError(404, $"The resource {string.Join("/", api)} ({method}) is not served by this stand-in.");
        }

        private static JsonObject List(IEnumerable<JsonNode> items)
        {
            var array = new JsonArray(items.ToArray());
            return new JsonObject { ["count"] = array.Count, ["value"] = array };
        }

        private static JsonObject Identity(User user) => new JsonObject
        {
            ["id"] = user.Id.ToString(),
            ["descriptor"] = "System.Security.Principal.WindowsIdentity;" + user.Id,
            ["providerDisplayName"] = user.AccountName,
            ["customDisplayName"] = user.DisplayName,
            ["isActive"] = true,
            ["properties"] = new JsonObject
            {
                ["Mail"] = new JsonObject { ["$type"] = "System.String", ["$value"] = user.Mail },
                ["Account"] = new JsonObject { ["$type"] = "System.String", ["$value"] = user.AccountName }
            }
        };

        /// <summary>
        /// State, revision and visibility are fixed values here, whereas a real server reports each
        /// project's own values. A project therefore always shows as wellFormed, revision 1 and
        /// private.
        /// </summary>
        private static JsonObject ProjectJson(Scope scope, Project p) => new JsonObject
        {
            ["id"] = p.Id.ToString(),
            ["name"] = p.Name,
            ["url"] = $"{scope.CollectionUrl}/_apis/projects/{p.Id}",
            ["state"] = "wellFormed",
            ["revision"] = 1,
            ["visibility"] = "private"
        };

        private Project RequireProject(Scope scope) => scope.Project ?? throw new ApiError(404, "This route needs a project in the URL.");

        private JsonNode Wit(Scope scope, string method, out bool handled)
        {
            handled = false;
            var api = scope.Api;
            var collection = scope.Collection;
            var items = new WorkItems(state, collection, scope.CollectionUrl);
            var get = HttpMethods.IsGet(method);
            if (Is(api, 1, "workItems"))
            {
                if (api.Length == 3 && api[2].StartsWith("$", StringComparison.Ordinal) && HttpMethods.IsPost(method))
                {
                    var created = items.Create(RequireProject(scope), api[2].Substring(1), ReadJson(scope) as JsonArray, scope.User);
                    return items.ToJson(created, true);
                }

                if (api.Length >= 3 && int.TryParse(api[2], out var id))
                {
                    var item = items.Get(id);
                    if (api.Length == 3 && get)
                    {
                        var expand = (scope.Query("$expand") ?? "").ToLowerInvariant();
                        return items.ToJson(item, expand == "relations" || expand == "all");
                    }

                    if (api.Length == 3 && HttpMethods.IsPatch(method))
                    {
                        return items.ToJson(items.Update(item, ReadJson(scope) as JsonArray, scope.User), true);
                    }

                    if (api.Length == 3 && HttpMethods.IsDelete(method))
                    {
                        var json = new JsonObject
                        {
                            ["id"] = item.Id, ["code"] = 200, ["deletedBy"] = $"{scope.User.DisplayName} <{scope.User.AccountName}>",
                            ["deletedDate"] = Dates.Format(state.Stamp()), ["name"] = item.Fields.TryGetValue("System.Title", out var t) ? t?.ToString() : null,
                            ["project"] = item.Project.Name, ["type"] = item.Type.Name, ["url"] = items.WorkItemUrl(item)
                        };
                        items.Delete(id);
                        return json;
                    }

                    if (api.Length == 4 && Is(api, 3, "revisions") && get)
                    {
                        var revisions = item.Revisions.Skip(scope.IntQuery("$skip") ?? 0).Take(scope.IntQuery("$top") ?? 200);
                        return List(revisions.Select(r => (JsonNode)items.RevisionJson(item, r)));
                    }

                    if (api.Length == 4 && Is(api, 3, "comments") && get)
                    {
                        return items.CommentsJson(item, scope.IntQuery("fromRevision") ?? 1, scope.IntQuery("$top") ?? 200);
                    }
                }
            }

            if (Is(api, 1, "wiql") && HttpMethods.IsPost(method))
            {
                var query = (string)ReadJson(scope)?["query"] ?? throw new ApiError(400, "The WIQL query is missing.");
                var ids = Wiql.Run(query, collection.WorkItems.Values, scope.IntQuery("$top"));
                // A real flat WIQL result also lists the selected columns and the sort columns.
                // This stub returns only the query type, asOf and the work item references.
                return new JsonObject
                {
                    ["queryType"] = "flat",
                    ["queryResultType"] = "workItem",
                    ["asOf"] = Dates.Format(DateTime.UtcNow),
                    ["workItems"] = new JsonArray(ids.Select(i => (JsonNode)new JsonObject { ["id"] = i, ["url"] = items.WorkItemUrl(collection.WorkItems[i]) }).ToArray())
                };
            }

            if (Is(api, 1, "workItemTypes") && get)
            {
                RequireProject(scope);
                if (api.Length == 2)
                {
                    return List(state.Types.Select(t => (JsonNode)new JsonObject
                    {
                        ["name"] = t.Name, ["description"] = t.Name, ["isDisabled"] = false,
                        ["url"] = $"{scope.CollectionUrl}/{scope.Project.Id}/_apis/wit/workItemTypes/{Uri.EscapeDataString(t.Name)}"
                    }));
                }

                var type = state.Type(api[2]) ?? throw new ApiError(404, $"TF401325: The work item type {api[2]} does not exist.");
                var expand = (scope.Query("$expand") ?? "").ToLowerInvariant();
                var withAllowed = expand == "allowedvalues" || expand == "all";
                if (api.Length == 4 && Is(api, 3, "fields"))
                {
                    return List(type.Fields.Select(f => (JsonNode)TypeFieldJson(scope, type, f, withAllowed)));
                }

                if (api.Length == 5 && Is(api, 3, "fields"))
                {
                    var field = type.Field(api[4]) ?? throw new ApiError(404, $"TF51535: Cannot find field {api[4]} in work item type {type.Name}.");
                    return TypeFieldJson(scope, type, field, withAllowed);
                }
            }

            if (Is(api, 1, "fields") && get)
            {
                var fields = scope.Project == null ? state.Fields : state.Fields.Where(f => state.Types.Any(t => t.Field(f.ReferenceName) != null)).ToList();
                if (api.Length == 2)
                {
                    return List(fields.Select(f => (JsonNode)FieldJson(scope, f)));
                }

                var field = state.Field(api[2]) ?? throw new ApiError(404, $"TF51535: Cannot find field {api[2]}.");
                return FieldJson(scope, field);
            }

            if (Is(api, 1, "workItemRelationTypes") && get)
            {
                return List(state.RelationTypes.Select(r =>
                {
                    var json = r.DeepClone().AsObject();
                    json["url"] = $"{scope.CollectionUrl}/_apis/wit/workItemRelationTypes/{r["referenceName"]}";
                    return (JsonNode)json;
                }));
            }

            if (Is(api, 1, "artifactLinkTypes") && get)
            {
                return List(state.ArtifactLinkTypes.Select(a => (JsonNode)a.DeepClone()));
            }

            if (Is(api, 1, "classificationNodes") && get && api.Length >= 3)
            {
                var project = RequireProject(scope);
                var areas = Is(api, 2, "areas");
                if (!areas && !Is(api, 2, "iterations"))
                {
                    throw new ApiError(404, $"The structure group {api[2]} does not exist.");
                }

                var node = areas ? project.Areas : project.Iterations;
                var path = "\\" + project.Name + (areas ? "\\Area" : "\\Iteration");
                foreach (var name in api.Skip(3))
                {
                    node = node.Children.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new ApiError(404, $"TF401347: The node {name} does not exist.");
                    path += "\\" + node.Name;
                }

                return NodeJson(scope, node, path, areas ? "area" : "iteration", scope.IntQuery("$depth") ?? 0);
            }

            if (Is(api, 1, "attachmentSettings") && get)
            {
                // Stand-in route: the object model reads the attachment size limit here.
                return new JsonObject { ["maxAttachmentSize"] = state.MaxAttachmentSize };
            }

            if (Is(api, 1, "attachments"))
            {
                if (api.Length == 2 && HttpMethods.IsPost(method))
                {
                    var project = RequireProject(scope);
                    var fileName = scope.Query("fileName") ?? "attachment";
                    using var buffer = new MemoryStream();
                    scope.Context.Request.Body.CopyToAsync(buffer).GetAwaiter().GetResult();
                    if (buffer.Length > state.MaxAttachmentSize)
                    {
                        throw new ApiError(413, $"TF401019: The attachment is larger than the limit of {state.MaxAttachmentSize} bytes.");
                    }

                    var attachment = new Attachment { Id = Guid.NewGuid(), ProjectId = project.Id, FileName = fileName, Content = buffer.ToArray(), Created = state.Stamp() };
                    collection.Attachments[attachment.Id] = attachment;
                    return new JsonObject { ["id"] = attachment.Id.ToString(), ["url"] = items.AttachmentUrl(attachment) };
                }

                if (api.Length == 3 && get && Guid.TryParse(api[2], out var attachmentId))
                {
                    var attachment = collection.Attachments.TryGetValue(attachmentId, out var a) ? a : throw new ApiError(404, $"TF401089: The attachment {attachmentId} does not exist.");
                    var response = scope.Context.Response;
                    response.StatusCode = 200;
                    response.ContentType = "application/octet-stream";
                    response.Headers["Content-Disposition"] = $"attachment; filename=\"{attachment.FileName}\"";
                    response.ContentLength = attachment.Content.LongLength;
                    if (!HttpMethods.IsHead(method))
                    {
                        response.Body.WriteAsync(attachment.Content, 0, attachment.Content.Length).GetAwaiter().GetResult();
                    }

                    handled = true;
                    return null;
                }
            }

            throw new ApiError(404, $"The resource {string.Join("/", api)} ({method}) is not served by this stand-in.");
        }

        private static JsonNode ReadJson(Scope scope)
        {
            using var reader = new StreamReader(scope.Context.Request.Body, Encoding.UTF8);
            var text = reader.ReadToEndAsync().GetAwaiter().GetResult();
            try
            {
                return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
            }
            catch (JsonException e)
            {
                throw new ApiError(400, "The request body is not valid JSON: " + e.Message);
            }
        }

        private static JsonObject FieldJson(Scope scope, FieldDef f) => new JsonObject
        {
            ["name"] = f.Name,
            ["referenceName"] = f.ReferenceName,
            ["type"] = f.Type,
            ["readOnly"] = f.ReadOnly,
            ["isIdentity"] = f.IsIdentity,
            ["usage"] = "workItem",
            ["url"] = $"{scope.CollectionUrl}/_apis/wit/fields/{f.ReferenceName}"
        };

        private JsonObject TypeFieldJson(Scope scope, WitType type, TypeField f, bool withAllowed)
        {
            var json = new JsonObject
            {
                ["name"] = f.Definition.Name,
                ["referenceName"] = f.Definition.ReferenceName,
                ["alwaysRequired"] = f.Required,
                ["defaultValue"] = f.DefaultValue?.DeepClone(),
                ["helpText"] = null,
                ["url"] = $"{scope.CollectionUrl}/_apis/wit/fields/{f.Definition.ReferenceName}"
            };
            if (withAllowed)
            {
                // an identity field with no list of its own allows the server's users, by display name
                var allowed = f.AllowedValues.Count == 0 && f.Definition.IsIdentity ? state.Users.Select(u => u.DisplayName) : f.AllowedValues;
                json["allowedValues"] = new JsonArray(allowed.Select(v => (JsonNode)v).ToArray());
            }

            return json;
        }

        private static JsonObject NodeJson(Scope scope, ClassNode node, string path, string structureType, int depth)
        {
            // Every node here gets the URL of its structure group's root. The real service gives
            // each node a URL that ends in that node's own path.
            var json = new JsonObject
            {
                ["id"] = node.Id,
                ["name"] = node.Name,
                ["structureType"] = structureType,
                ["hasChildren"] = node.Children.Count > 0,
                ["path"] = path,
                ["url"] = $"{scope.CollectionUrl}/{scope.Project.Id}/_apis/wit/classificationNodes/{structureType}s"
            };
            if (depth > 0 && node.Children.Count > 0)
            {
                json["children"] = new JsonArray(node.Children.Select(c => (JsonNode)NodeJson(scope, c, path + "\\" + c.Name, structureType, depth - 1)).ToArray());
            }

            return json;
        }

        private JsonNode IdentityFor(string name)
        {
            var user = state.FindUser(name);
            return user != null ? user.IdentityRef() : new JsonObject { ["displayName"] = name, ["uniqueName"] = name };
        }

        /// <summary>TFVC changesets: the list (newest first, filtered by item path and id range), one changeset, its changes.</summary>
        private JsonNode Tfvc(Scope scope)
        {
            var api = scope.Api;
            var changesets = scope.Collection.Changesets;
            JsonObject Summary(JsonObject c) => new JsonObject
            {
                ["changesetId"] = (int)c["changesetId"],
                ["author"] = IdentityFor((string)c["author"]),
                ["checkedInBy"] = IdentityFor((string)c["checkedInBy"] ?? (string)c["author"]),
                ["createdDate"] = (string)c["createdDate"],
                ["comment"] = (string)c["comment"],
                ["url"] = $"{scope.CollectionUrl}/_apis/tfvc/changesets/{c["changesetId"]}"
            };

            if (api.Length == 2)
            {
                var itemPath = (scope.Query("searchCriteria.itemPath") ?? "$/").TrimEnd('/');
                var from = scope.IntQuery("searchCriteria.fromId");
                var to = scope.IntQuery("searchCriteria.toId");
                var selected = changesets
                    .Where(c => from == null || (int)c["changesetId"] >= from)
                    .Where(c => to == null || (int)c["changesetId"] <= to)
                    .Where(c => itemPath == "$" || ServerState.Array(c["changes"]).Any(ch =>
                    {
                        var p = (string)ch["path"] ?? "";
                        return p.Equals(itemPath, StringComparison.OrdinalIgnoreCase) || p.StartsWith(itemPath + "/", StringComparison.OrdinalIgnoreCase);
                    }))
                    .OrderByDescending(c => (int)c["changesetId"])
                    .Skip(scope.IntQuery("$skip") ?? 0)
                    .Take(scope.IntQuery("$top") ?? 100);
                return List(selected.Select(c => (JsonNode)Summary(c)));
            }

            var changeset = int.TryParse(api[2], out var id) ? changesets.FirstOrDefault(c => (int)c["changesetId"] == id) : null;
            if (changeset == null)
            {
                throw new ApiError(404, $"TF10156: Changeset {api[2]} does not exist.");
            }

            if (api.Length == 4 && Is(api, 3, "changes"))
            {
                return List(ServerState.Array(changeset["changes"]).Select(ch => (JsonNode)new JsonObject
                {
                    ["item"] = new JsonObject { ["version"] = id, ["path"] = (string)ch["path"], ["isFolder"] = (bool?)ch["isFolder"] ?? false },
                    ["changeType"] = (string)ch["changeType"] ?? "edit"
                }));
            }

            var json = Summary(changeset);
            json["checkinNotes"] = new JsonArray(ServerState.Array(changeset["checkinNotes"]).Select(n => n.DeepClone()).ToArray());
            json["workItems"] = new JsonArray(ServerState.Array(changeset["workItems"]).Select(w =>
            {
                var wid = (int)w;
                scope.Collection.WorkItems.TryGetValue(wid, out var item);
                string Field(string name) => item != null && item.Fields.TryGetValue(name, out var v) && v != null ? (v is JsonObject o ? (string)o["displayName"] : v.ToString()) : null;
                return (JsonNode)new JsonObject
                {
                    ["id"] = wid, ["title"] = Field("System.Title"), ["state"] = Field("System.State"),
                    ["workItemType"] = Field("System.WorkItemType"), ["assignedTo"] = Field("System.AssignedTo")
                };
            }).ToArray());
            return json;
        }

        /// <summary>Git: repositories, pushes (by date), one push with its commits, one commit with its changes, branch refs.</summary>
        private JsonNode Git(Scope scope)
        {
            var api = scope.Api;
            var repositories = scope.Collection.Repositories;
            JsonObject RepoJson(JsonObject r)
            {
                var project = scope.Collection.Project((string)r["project"]);
                // defaultBranch is always refs/heads/main here, whatever refs the repository
                // holds. A real repository reports its own default branch.
                return new JsonObject
                {
                    ["id"] = (string)r["id"],
                    ["name"] = (string)r["name"],
                    ["url"] = $"{scope.CollectionUrl}/_apis/git/repositories/{r["id"]}",
                    ["project"] = new JsonObject { ["id"] = project?.Id.ToString(), ["name"] = project?.Name ?? (string)r["project"], ["state"] = "wellFormed" },
                    ["defaultBranch"] = "refs/heads/main",
                    ["remoteUrl"] = $"{scope.CollectionUrl}/{r["project"]}/_git/{r["name"]}"
                };
            }

            if (api.Length == 2)
            {
                return List(repositories.Select(r => (JsonNode)RepoJson(r)));
            }

            var repo = repositories.FirstOrDefault(r => ((string)r["id"]).Equals(api[2], StringComparison.OrdinalIgnoreCase) || ((string)r["name"]).Equals(api[2], StringComparison.OrdinalIgnoreCase))
                       ?? throw new ApiError(404, $"TF401019: The Git repository {api[2]} does not exist.");
            var repoUrl = $"{scope.CollectionUrl}/_apis/git/repositories/{repo["id"]}";
            var pushes = ServerState.Array(repo["pushes"]).Select(p => p.AsObject()).ToList();

            JsonObject CommitJson(JsonNode c, int? changeCount)
            {
                var changes = ServerState.Array(c["changes"]).ToList();
                var counts = new JsonObject();
                foreach (var group in changes.GroupBy(ch => Capitalize((string)ch["changeType"] ?? "edit")))
                {
                    counts[group.Key] = group.Count();
                }

                var json = new JsonObject
                {
                    ["commitId"] = (string)c["commitId"],
                    ["comment"] = (string)c["comment"],
                    ["author"] = c["author"]?.DeepClone(),
                    ["committer"] = (c["committer"] ?? c["author"])?.DeepClone(),
                    ["changeCounts"] = counts,
                    ["url"] = $"{repoUrl}/commits/{c["commitId"]}"
                };
                if (changeCount != null)
                {
                    json["changes"] = new JsonArray(changes.Take(changeCount.Value).Select(ch => (JsonNode)new JsonObject
                    {
                        ["item"] = new JsonObject
                        {
                            ["gitObjectType"] = (string)ch["gitObjectType"] ?? "blob",
                            ["path"] = (string)ch["path"],
                            ["isFolder"] = ((string)ch["gitObjectType"] ?? "blob") == "tree"
                        },
                        ["changeType"] = (string)ch["changeType"] ?? "edit"
                    }).ToArray());
                }

                return json;
            }

            JsonObject PushJson(JsonObject p, int? includeCommits)
            {
                var json = new JsonObject
                {
                    ["pushId"] = (int)p["pushId"],
                    ["date"] = (string)p["date"],
                    ["pushedBy"] = IdentityFor((string)p["pushedBy"]),
                    ["repository"] = new JsonObject { ["id"] = (string)repo["id"], ["name"] = (string)repo["name"] },
                    ["url"] = $"{repoUrl}/pushes/{p["pushId"]}"
                };
                if (includeCommits != null)
                {
                    json["commits"] = new JsonArray(ServerState.Array(p["commits"]).Take(includeCommits.Value).Select(c => (JsonNode)CommitJson(c, null)).ToArray());
                }

                return json;
            }

            if (Is(api, 3, "pushes"))
            {
                if (api.Length == 4)
                {
                    var from = Dates.TryParse(scope.Query("fromdate") ?? scope.Query("searchCriteria.fromDate") ?? "", out var f) ? f : (DateTime?)null;
                    var to = Dates.TryParse(scope.Query("todate") ?? scope.Query("searchCriteria.toDate") ?? "", out var t) ? t : (DateTime?)null;
                    var selected = pushes
                        .Where(p => Dates.TryParse((string)p["date"], out var d) && (from == null || d >= from) && (to == null || d <= to))
                        .OrderByDescending(p => (int)p["pushId"])
                        .Skip(scope.IntQuery("$skip") ?? 0)
                        .Take(scope.IntQuery("$top") ?? 100);
                    return List(selected.Select(p => (JsonNode)PushJson(p, null)));
                }

                var push = pushes.FirstOrDefault(p => ((int)p["pushId"]).ToString() == api[4]) ?? throw new ApiError(404, $"TF401175: The push {api[4]} does not exist.");
                return PushJson(push, scope.IntQuery("includeCommits") ?? 0);
            }

            if (Is(api, 3, "commits") && api.Length == 5)
            {
                var commit = pushes.SelectMany(p => ServerState.Array(p["commits"])).FirstOrDefault(c => ((string)c["commitId"]).StartsWith(api[4], StringComparison.OrdinalIgnoreCase))
                             ?? throw new ApiError(404, $"TF401175: The commit {api[4]} does not exist.");
                return CommitJson(commit, scope.IntQuery("changeCount") ?? 0);
            }

            if (Is(api, 3, "refs"))
            {
                var filter = api.Length > 4 ? "refs/" + string.Join("/", api.Skip(4)) : "refs/" + (scope.Query("filter") ?? "");
                return List(ServerState.Array(repo["refs"])
                    .Where(r => ((string)r["name"]).StartsWith(filter, StringComparison.OrdinalIgnoreCase))
                    .Select(r => (JsonNode)new JsonObject
                    {
                        ["name"] = (string)r["name"], ["objectId"] = (string)r["objectId"], ["url"] = $"{repoUrl}/refs?filter={Uri.EscapeDataString(((string)r["name"]).Substring(5))}"
                    }));
            }

            throw new ApiError(404, $"The resource {string.Join("/", api)} is not served by this stand-in.");
        }

        private static string Capitalize(string changeType) =>
            string.Join(", ", changeType.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).Select(s => char.ToUpperInvariant(s[0]) + s.Substring(1)));
    }
}
