// Stands in for a TFS / Azure DevOps server: the in-memory state (collections, projects, process, users, work items,
// TFVC changesets, git repositories) and its seeding from the data file.
using System.Globalization;
using System.Text.Json.Nodes;

namespace TfsServer
{
    /// <summary>
    /// All state lives in memory and is rebuilt from the data file at each start, whereas a TFS
    /// server keeps it in its SQL Server databases, so every change made here is lost when the
    /// process ends.
    /// </summary>
    internal class ServerState
    {
        public readonly object Lock = new object();
        /// <summary>
        /// A new instance id is drawn at each start, while a real server keeps the same instance id
        /// across restarts.
        /// </summary>
        public Guid InstanceId = Guid.NewGuid();
        public int ProcessId = Environment.ProcessId;
        public string VirtualDirectory = "tfs";
        public string Deployment = "server";
        public string Version = "16.131.28106.2";
        public string BuildServerVersion = "V4";
        public long MaxAttachmentSize = 4194304;
        public List<User> Users = new List<User>();
        public List<FieldDef> Fields = new List<FieldDef>();
        public List<WitType> Types = new List<WitType>();
        public List<JsonObject> RelationTypes = new List<JsonObject>();
        public List<JsonObject> ArtifactLinkTypes = new List<JsonObject>();
        public List<Collection> Collections = new List<Collection>();
        private DateTime lastStamp = DateTime.MinValue;

        /// <summary>Now (UTC), strictly later than the previous stamp so that changes keep their order.</summary>
        public DateTime Stamp()
        {
            var now = DateTime.UtcNow;
            now = new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerMillisecond, DateTimeKind.Utc);
            if (now <= lastStamp)
            {
                now = lastStamp.AddMilliseconds(1);
            }

            lastStamp = now;
            return now;
        }

        public FieldDef Field(string nameOrReference) =>
            Fields.FirstOrDefault(f => string.Equals(f.ReferenceName, nameOrReference, StringComparison.OrdinalIgnoreCase))
            ?? Fields.FirstOrDefault(f => string.Equals(f.Name, nameOrReference, StringComparison.OrdinalIgnoreCase));

        public WitType Type(string name) => Types.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>A user by account name (with or without domain), mail, display name or "Display Name &lt;account&gt;".</summary>
        public User FindUser(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            var text = value.Trim();
            var open = text.LastIndexOf('<');
            if (open > 0 && text.EndsWith(">"))
            {
                var unique = text.Substring(open + 1, text.Length - open - 2);
                return Users.FirstOrDefault(u => u.Matches(unique));
            }

            return Users.FirstOrDefault(u => u.Matches(text)) ?? Users.FirstOrDefault(u => string.Equals(u.DisplayName, text, StringComparison.OrdinalIgnoreCase));
        }

        public static ServerState Load(JsonObject data)
        {
            var state = new ServerState();
            state.VirtualDirectory = ((string)data["virtualDirectory"] ?? state.VirtualDirectory).Trim('/');
            state.Deployment = (string)data["deployment"] ?? state.Deployment;
            state.Version = (string)data["version"] ?? state.Version;
            state.BuildServerVersion = (string)data["buildServerVersion"] ?? state.BuildServerVersion;
            state.MaxAttachmentSize = (long?)data["maxAttachmentSize"] ?? state.MaxAttachmentSize;
            foreach (var u in Array(data["users"]))
            {
                state.Users.Add(new User
                {
                    Id = Guid.TryParse((string)u["id"], out var id) ? id : Guid.NewGuid(),
                    AccountName = (string)u["accountName"],
                    DisplayName = (string)u["displayName"],
                    Mail = (string)u["mail"],
                    Password = (string)u["password"],
                    Token = (string)u["token"]
                });
            }

            foreach (var f in Array(data["fields"]))
            {
                state.Fields.Add(new FieldDef
                {
                    ReferenceName = (string)f["referenceName"],
                    Name = (string)f["name"],
                    Type = (string)f["type"] ?? "string",
                    IsIdentity = (bool?)f["isIdentity"] ?? false,
                    ReadOnly = (bool?)f["readOnly"] ?? false
                });
            }

            foreach (var t in Array(data["workItemTypes"]))
            {
                var type = new WitType { Name = (string)t["name"] };
                foreach (var tf in Array(t["fields"]))
                {
                    var field = tf is JsonValue ? new JsonObject { ["referenceName"] = (string)tf } : tf.AsObject();
                    var definition = state.Field((string)field["referenceName"]) ?? throw new InvalidDataException($"unknown field {field["referenceName"]}");
                    type.Fields.Add(new TypeField
                    {
                        Definition = definition,
                        AllowedValues = Array(field["allowedValues"]).Select(v => v.ToString()).ToList(),
                        DefaultValue = field["defaultValue"]?.DeepClone(),
                        Required = (bool?)field["required"] ?? false
                    });
                }

                state.Types.Add(type);
            }

            state.RelationTypes = Array(data["relationTypes"]).Select(r => r.DeepClone().AsObject()).ToList();
            state.ArtifactLinkTypes = Array(data["artifactLinkTypes"]).Select(r => r.DeepClone().AsObject()).ToList();
            foreach (var c in Array(data["collections"]))
            {
                var collection = new Collection { Id = Guid.Parse((string)c["id"]), Name = (string)c["name"] };
                state.Collections.Add(collection);
                foreach (var p in Array(c["projects"]))
                {
                    var name = (string)p["name"];
                    collection.Projects.Add(new Project
                    {
                        Id = Guid.Parse((string)p["id"]),
                        Name = name,
                        Areas = ClassNode.Load(name, p["areas"]),
                        Iterations = ClassNode.Load(name, p["iterations"])
                    });
                }

                foreach (var cs in Array(c["changesets"]))
                {
                    collection.Changesets.Add(cs.DeepClone().AsObject());
                }

                foreach (var repo in Array(c["gitRepositories"]))
                {
                    collection.Repositories.Add(repo.DeepClone().AsObject());
                }

                var seedUser = state.Users.First();
                foreach (var w in Array(c["workItems"]))
                {
                    var project = collection.Project((string)w["project"]) ?? throw new InvalidDataException($"unknown project {w["project"]}");
                    var operations = new JsonArray();
                    foreach (var field in (w["fields"] as JsonObject) ?? new JsonObject())
                    {
                        operations.Add(new JsonObject { ["op"] = "add", ["path"] = "/fields/" + field.Key, ["value"] = field.Value?.DeepClone() });
                    }

                    var item = new WorkItems(state, collection, "").Create(project, (string)w["type"], operations, seedUser, (int?)w["id"]);
                    foreach (var comment in Array(w["comments"]))
                    {
                        new WorkItems(state, collection, "").Update(item, new JsonArray
                        {
                            new JsonObject { ["op"] = "add", ["path"] = "/fields/System.History", ["value"] = comment.ToString() }
                        }, seedUser);
                    }
                }

                foreach (var w in Array(c["workItems"]))
                {
                    var relations = Array(w["relations"]).Select(r => r.DeepClone()).ToList();
                    if (relations.Count == 0)
                    {
                        continue;
                    }

                    var operations = new JsonArray();
                    foreach (var relation in relations)
                    {
                        var target = (int?)relation["target"];
                        var value = relation.AsObject();
                        if (target != null)
                        {
                            value.Remove("target");
                            value["url"] = "/_apis/wit/workItems/" + target;
                        }

                        operations.Add(new JsonObject { ["op"] = "add", ["path"] = "/relations/-", ["value"] = value });
                    }

                    new WorkItems(state, collection, "").Update(collection.WorkItems[(int)w["id"]], operations, seedUser);
                }
            }

            return state;
        }

        internal static IEnumerable<JsonNode> Array(JsonNode node) => (node as JsonArray)?.Where(n => n != null) ?? Enumerable.Empty<JsonNode>();
    }

    internal class User
    {
        public Guid Id;
        public string AccountName;
        public string DisplayName;
        public string Mail;
        public string Password;
        public string Token;

        public bool Matches(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            var shortName = AccountName.Contains('\\') ? AccountName.Substring(AccountName.LastIndexOf('\\') + 1) : AccountName;
            return string.Equals(AccountName, name, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(shortName, name, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(Mail, name, StringComparison.OrdinalIgnoreCase);
        }

        public JsonObject IdentityRef() => new JsonObject
        {
            ["displayName"] = DisplayName,
            ["id"] = Id.ToString(),
            ["uniqueName"] = AccountName
        };
    }

    internal class FieldDef
    {
        public string ReferenceName;
        public string Name;
        public string Type;
        public bool IsIdentity;
        public bool ReadOnly;
    }

    internal class WitType
    {
        public string Name;
        public List<TypeField> Fields = new List<TypeField>();

        public TypeField Field(string nameOrReference) =>
            Fields.FirstOrDefault(f => string.Equals(f.Definition.ReferenceName, nameOrReference, StringComparison.OrdinalIgnoreCase))
            ?? Fields.FirstOrDefault(f => string.Equals(f.Definition.Name, nameOrReference, StringComparison.OrdinalIgnoreCase));
    }

    internal class TypeField
    {
        public FieldDef Definition;
        public List<string> AllowedValues = new List<string>();
        public JsonNode DefaultValue;
        public bool Required;
    }

    internal class Collection
    {
        public Guid Id;
        public string Name;
        public List<Project> Projects = new List<Project>();
        public SortedDictionary<int, WorkItem> WorkItems = new SortedDictionary<int, WorkItem>();
        public int LastId;
        public List<JsonObject> Changesets = new List<JsonObject>();
        public List<JsonObject> Repositories = new List<JsonObject>();
        public Dictionary<Guid, Attachment> Attachments = new Dictionary<Guid, Attachment>();

        public Project Project(string nameOrId) =>
            Projects.FirstOrDefault(p => string.Equals(p.Name, nameOrId, StringComparison.OrdinalIgnoreCase) || p.Id.ToString().Equals(nameOrId, StringComparison.OrdinalIgnoreCase));
    }

    internal class Project
    {
        public Guid Id;
        public string Name;
        public ClassNode Areas;
        public ClassNode Iterations;
    }

    /// <summary>An area or iteration node; the root carries the project name.</summary>
    internal class ClassNode
    {
        public int Id;
        public string Name;
        public List<ClassNode> Children = new List<ClassNode>();
        private static int lastId;

        public static ClassNode Load(string projectName, JsonNode children)
        {
            return new ClassNode { Id = ++lastId, Name = projectName, Children = ServerState.Array(children).Select(LoadChild).ToList() };
        }

        private static ClassNode LoadChild(JsonNode node)
        {
            if (node is JsonValue)
            {
                return new ClassNode { Id = ++lastId, Name = node.ToString() };
            }

            return new ClassNode { Id = ++lastId, Name = (string)node["name"], Children = ServerState.Array(node["children"]).Select(LoadChild).ToList() };
        }

        /// <summary>Every path below and including the root, as work item fields hold them (Project\Child\Grandchild).</summary>
        public IEnumerable<string> Paths(string prefix = null)
        {
            var path = prefix == null ? Name : prefix + "\\" + Name;
            yield return path;
            foreach (var child in Children)
            {
                foreach (var childPath in child.Paths(path))
                {
                    yield return childPath;
                }
            }
        }
    }

    internal class WorkItem
    {
        public int Id;
        public Project Project;
        public WitType Type;
        public int Rev;
        public Dictionary<string, JsonNode> Fields = new Dictionary<string, JsonNode>(StringComparer.OrdinalIgnoreCase);
        public List<Relation> Relations = new List<Relation>();
        public List<Revision> Revisions = new List<Revision>();
    }

    internal class Revision
    {
        public int Rev;
        public Dictionary<string, JsonNode> Fields;
        public User ChangedBy;
        public DateTime ChangedDate;
        public string History => Fields.TryGetValue("System.History", out var value) ? value?.ToString() : null;
    }

    /// <summary>A relation: to another work item (TargetId), an attachment (AttachmentId) or a URL.</summary>
    internal class Relation
    {
        public string Rel;
        public int? TargetId;
        public Guid? AttachmentId;
        public string Url;
        public JsonObject Attributes = new JsonObject();

        public Relation Clone() => new Relation
        {
            Rel = Rel, TargetId = TargetId, AttachmentId = AttachmentId, Url = Url, Attributes = Attributes.DeepClone().AsObject()
        };
    }

    internal class Attachment
    {
        public Guid Id;
        public Guid ProjectId;
        public string FileName;
        public byte[] Content;
        public DateTime Created;
    }

    internal static class Dates
    {
        public static string Format(DateTime value) => value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        public static bool TryParse(string value, out DateTime result)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result);
        }
    }
}
