// Stands in for a Jira server: the in-memory state (users, projects, field definitions, workflow,
// issues with comments, worklogs, changelog, properties, links and attachments, boards and sprints),
// loaded from the seed file, and the issue JSON built from it.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace JiraServer
{
    public class User
    {
        public string Name, Password, DisplayName, EmailAddress, TimeZone, AccountId;
        // "write" (default), "read" (writes answer 403) or "none" (every call answers 403).
        public string Access = "write";
    }

    public class Project
    {
        public string Id, Key, Name, Lead;
        public int LastIssueNumber; // as in Jira, the key of a deleted issue is not given again
        public List<string> IssueTypes = new(), Fields = new(), Assignable = new();
        public Dictionary<string, List<string>> FieldsByType = new();
        public JsonArray Components = new(), Versions = new();
    }

    public class FieldDef
    {
        public string Id, Name;
        public bool Custom;
        public JsonObject Schema;
        public JsonArray AllowedValues;
    }

    public class Transition
    {
        public string Id, Name, To;
        public List<string> From = new(), Fields = new();
        // null: leave the resolution alone; "": clear it; a name: set it when neither the request nor the issue has one.
        public string Resolution;
    }

    public class Sprint
    {
        public int Id, BoardId;
        public string Name, State;
    }

    public class Board
    {
        public int Id;
        public string Name, Type, ProjectKey;
    }

    public class Attachment
    {
        public string Id, Filename, MimeType, Author;
        public byte[] Bytes;
        public DateTimeOffset Created;
    }

    public class IssueLink
    {
        public string Id, TypeId, InwardKey, OutwardKey;
    }

    public class Issue
    {
        public string Id, Key, ProjectKey;
        public JsonObject Fields = new();
        public DateTimeOffset Created, Updated;
        public long OriginalEstimate = -1, RemainingEstimate = -1, TimeSpent;
        public List<JsonObject> Comments = new(), Worklogs = new(), Histories = new(), RemoteLinks = new();
        public List<Attachment> Attachments = new();
        public List<int> Sprints = new();
        public Dictionary<string, JsonNode> Properties = new();
    }

    public class JiraError : Exception
    {
        public readonly int Status;
        public readonly Dictionary<string, string> Errors;

        public JiraError(int status, string message, Dictionary<string, string> errors = null) : base(message)
        {
            Status = status;
            Errors = errors;
        }
    }

    public partial class JiraState
    {
        public string BaseUrl = "http://127.0.0.1";
        public User Me;
        public JsonObject ServerInfo;
        public List<User> Users = new();
        public List<Project> Projects = new();
        public List<FieldDef> FieldDefs = new();
        public JsonArray IssueTypes, Statuses, Resolutions, Priorities, LinkTypes;
        public string InitialStatus;
        public List<Transition> Transitions = new();
        public List<Board> Boards = new();
        public List<Sprint> Sprints = new();
        public List<Issue> Issues = new();
        public List<IssueLink> Links = new();
        private int nextId = 10000;

        public string NewId() => (nextId++).ToString(CultureInfo.InvariantCulture);

        // ---------------------------------------------------------------- seed

        public static JiraState Load(string path)
        {
            var seed = JsonNode.Parse(File.ReadAllText(path), null, new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true }).AsObject();
            var s = new JiraState();
            s.ServerInfo = (seed["serverInfo"] ?? new JsonObject()).AsObject();
            foreach (var u in Arr(seed, "users"))
                s.Users.Add(new User
                {
                    Name = Str(u, "name"), Password = Str(u, "password") ?? "", DisplayName = Str(u, "displayName") ?? Str(u, "name"),
                    EmailAddress = Str(u, "emailAddress"), TimeZone = Str(u, "timeZone") ?? "Etc/GMT",
                    AccountId = Str(u, "accountId") ?? "acc-" + Str(u, "name"), Access = Str(u, "access") ?? "write"
                });
            s.IssueTypes = WithIds(s, Arr(seed, "issueTypes"));
            foreach (var t in s.IssueTypes)
                t["subtask"] ??= false;
            s.Statuses = WithIds(s, Arr(seed, "statuses"));
            s.Resolutions = WithIds(s, Arr(seed, "resolutions"));
            s.Priorities = WithIds(s, Arr(seed, "priorities"));
            s.LinkTypes = WithIds(s, Arr(seed, "linkTypes"));
            foreach (var f in Arr(seed, "fields"))
                s.FieldDefs.Add(new FieldDef
                {
                    Id = Str(f, "id"), Name = Str(f, "name"), Custom = Str(f, "id").StartsWith("customfield_"),
                    Schema = (f["schema"]?.DeepClone() ?? new JsonObject { ["type"] = "string" }).AsObject(),
                    AllowedValues = f["allowedValues"]?.DeepClone().AsArray()
                });
            foreach (var f in s.FieldDefs.Where(f => f.Custom))
                f.Schema["customId"] ??= long.Parse(f.Id.Substring("customfield_".Length));
            s.AddSystemFields();
            var wf = seed["workflow"]?.AsObject() ?? new JsonObject();
            s.InitialStatus = Str(wf, "initial") ?? Str(s.Statuses.First(), "name");
            foreach (var t in Arr(wf, "transitions"))
                s.Transitions.Add(new Transition
                {
                    Id = Str(t, "id"), Name = Str(t, "name"), To = Str(t, "to"), Resolution = Str(t, "resolution"),
                    From = List(t, "from"), Fields = List(t, "fields")
                });
            foreach (var p in Arr(seed, "projects"))
            {
                var project = new Project
                {
                    Id = Str(p, "id") ?? s.NewId(), Key = Str(p, "key"), Name = Str(p, "name"), Lead = Str(p, "lead") ?? s.Users[0].Name,
                    IssueTypes = List(p, "issueTypes"), Fields = List(p, "fields"), Assignable = List(p, "assignable"),
                    Components = WithIds(s, Arr(p, "components")), Versions = WithIds(s, Arr(p, "versions"))
                };
                foreach (var kv in p["fieldsByType"]?.AsObject() ?? new JsonObject())
                    project.FieldsByType[kv.Key] = kv.Value.AsArray().Select(v => v.GetValue<string>()).ToList();
                s.Projects.Add(project);
            }
            foreach (var b in Arr(seed, "boards"))
            {
                var board = new Board { Id = (int)b["id"], Name = Str(b, "name"), Type = Str(b, "type") ?? "scrum", ProjectKey = Str(b, "project") };
                s.Boards.Add(board);
                foreach (var sp in Arr(b, "sprints"))
                    s.Sprints.Add(new Sprint { Id = (int)sp["id"], BoardId = board.Id, Name = Str(sp, "name"), State = Str(sp, "state") ?? "future" });
            }
            var admin = s.Users[0];
            foreach (var i in Arr(seed, "issues"))
            {
                var fields = (i["fields"]?.DeepClone() ?? new JsonObject()).AsObject();
                fields["project"] = new JsonObject { ["key"] = Str(i, "key")?.Split('-')[0] ?? Str(i, "project") };
                var issue = s.CreateIssue(fields, s.UserByName(Str(i, "reporter")) ?? admin, Str(i, "key"), checkScreen: false);
                if (Str(i, "status") != null)
                    issue.Fields["status"] = s.Find(s.Statuses, Str(i, "status"), "status").DeepClone();
                if (Str(i, "resolution") != null)
                    issue.Fields["resolution"] = s.Find(s.Resolutions, Str(i, "resolution"), "resolution").DeepClone();
                if (Str(i, "updated") != null)
                    issue.Created = issue.Updated = DateTimeOffset.Parse(Str(i, "updated"), CultureInfo.InvariantCulture);
                foreach (var c in Arr(i, "comments"))
                    s.AddComment(issue, s.UserByName(Str(c, "author")) ?? admin, Str(c, "body"));
                foreach (var sp in Arr(i, "sprints"))
                    issue.Sprints.Add((int)sp);
            }
            foreach (var l in Arr(seed, "issueLinks"))
                s.Links.Add(new IssueLink { Id = s.NewId(), TypeId = Str(s.Find(s.LinkTypes, Str(l, "type"), "type"), "id"), InwardKey = Str(l, "inward"), OutwardKey = Str(l, "outward") });
            return s;
        }

        private void AddSystemFields()
        {
            (string id, string name, string type, string items)[] system =
            {
                ("summary", "Summary", "string", null), ("description", "Description", "string", null),
                ("environment", "Environment", "string", null), ("issuetype", "Issue Type", "issuetype", null),
                ("project", "Project", "project", null), ("status", "Status", "status", null),
                ("resolution", "Resolution", "resolution", null), ("priority", "Priority", "priority", null),
                ("assignee", "Assignee", "user", null), ("reporter", "Reporter", "user", null),
                ("labels", "Labels", "array", "string"), ("duedate", "Due Date", "date", null),
                ("components", "Component/s", "array", "component"), ("fixVersions", "Fix Version/s", "array", "version"),
                ("versions", "Affects Version/s", "array", "version"), ("timetracking", "Time Tracking", "timetracking", null),
                ("parent", "Parent", "issuelink", null), ("created", "Created", "datetime", null),
                ("updated", "Updated", "datetime", null), ("resolutiondate", "Resolved", "datetime", null),
                ("comment", "Comment", "comments-page", null), ("worklog", "Log Work", "array", "worklog"),
                ("attachment", "Attachment", "array", "attachment"), ("issuelinks", "Linked Issues", "array", "issuelinks"),
                ("subtasks", "Sub-Tasks", "array", "issuelinks"), ("timespent", "Time Spent", "number", null),
                ("timeestimate", "Remaining Estimate", "number", null), ("timeoriginalestimate", "Original Estimate", "number", null)
            };
            foreach (var (id, name, type, items) in system)
            {
                var schema = new JsonObject { ["type"] = type, ["system"] = id };
                if (items != null)
                    schema["items"] = items;
                FieldDefs.Add(new FieldDef { Id = id, Name = name, Schema = schema });
            }
        }

        // ---------------------------------------------------------------- lookups

        public static IEnumerable<JsonNode> Arr(JsonNode o, string name) => (o as JsonObject)?[name] as JsonArray ?? new JsonArray();
        public static string Str(JsonNode o, string name) => (o as JsonObject)?[name] is JsonValue v ? v.ToString() : null;
        static List<string> List(JsonNode o, string name) => Arr(o, name).Select(v => v.ToString()).ToList();

        static JsonArray WithIds(JiraState s, IEnumerable<JsonNode> items)
        {
            var result = new JsonArray();
            foreach (var item in items)
            {
                var o = item.DeepClone().AsObject();
                o["id"] ??= s.NewId();
                result.Add(o);
            }
            return result;
        }

        // Finds an entry of a list by name/value/id (as Jira accepts {"name": x}, {"id": x} or a bare string).
        public JsonObject Find(JsonArray list, JsonNode wanted, string field)
        {
            var candidates = wanted is JsonObject o
                ? new[] { Str(o, "id"), Str(o, "name"), Str(o, "value"), Str(o, "key") }
                : new[] { wanted?.ToString() };
            foreach (var c in candidates.Where(c => c != null))
            {
                var hit = list?.FirstOrDefault(e => Str(e, "id") == c)
                          ?? list?.FirstOrDefault(e => string.Equals(Str(e, "name") ?? Str(e, "value"), c, StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                    return hit.AsObject();
            }
            throw new JiraError(400, null, new() { [field] = $"Specify a valid value for {field}" });
        }

        public User UserByName(string name) =>
            name == null ? null : Users.FirstOrDefault(u => u.Name == name) ?? Users.FirstOrDefault(u => u.AccountId == name);

        public Project ProjectByKey(string key) =>
            Projects.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase) || p.Id == key);

        public Issue IssueByKey(string key) =>
            Issues.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase) || i.Id == key)
            ?? throw new JiraError(404, "Issue Does Not Exist");

        public FieldDef FieldById(string id) => FieldDefs.FirstOrDefault(f => f.Id == id);

        public FieldDef FieldByCustom(string customType) =>
            FieldDefs.FirstOrDefault(f => (Str(f.Schema, "custom") ?? "").EndsWith(customType));

        public JsonObject IssueTypeByName(string name) => IssueTypes.FirstOrDefault(t => Str(t, "name") == name)?.AsObject();

        // Fields on the create/edit screen of a project and issue type.
        public List<string> ScreenFields(Project p, string issueType)
        {
            var fields = new List<string>(p.Fields) { "project", "issuetype" };
            if (p.FieldsByType.TryGetValue(issueType, out var extra))
                fields.AddRange(extra);
            if ((bool?)IssueTypeByName(issueType)?["subtask"] == true)
                fields.Add("parent");
            return fields.Distinct().ToList();
        }

        // ---------------------------------------------------------------- JSON shapes

        public static string Time(DateTimeOffset t)
        {
            var local = t.ToLocalTime();
            var offset = local.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", "");
            return local.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) + offset;
        }

        /// <summary>
        /// Every user comes out with active true here, whereas Jira reports false for a deactivated
        /// account.
        /// </summary>
        public JsonObject UserJson(User u) => u == null ? null : new JsonObject
        {
            ["self"] = $"{BaseUrl}/rest/api/2/user?username={u.Name}", ["key"] = u.Name, ["name"] = u.Name, ["accountId"] = u.AccountId,
            ["accountType"] = "atlassian", ["emailAddress"] = u.EmailAddress, ["displayName"] = u.DisplayName,
            ["active"] = true, ["timeZone"] = u.TimeZone,
            ["avatarUrls"] = new JsonObject { ["48x48"] = $"{BaseUrl}/secure/useravatar?ownerId={u.Name}" }
        };

        public JsonObject ProjectJson(Project p, bool full)
        {
            // The projectTypeKey is always software here, while Jira gives each project its own
            // type, such as business or service_desk.
            var o = new JsonObject { ["self"] = $"{BaseUrl}/rest/api/2/project/{p.Id}", ["id"] = p.Id, ["key"] = p.Key, ["name"] = p.Name, ["projectTypeKey"] = "software" };
            if (full)
            {
                o["lead"] = UserJson(UserByName(p.Lead));
                o["issueTypes"] = new JsonArray(p.IssueTypes.Select(t => (JsonNode)IssueTypeByName(t)?.DeepClone()).ToArray());
                o["components"] = p.Components.DeepClone();
                o["versions"] = p.Versions.DeepClone();
            }
            return o;
        }

        public JsonObject FieldJson(FieldDef f) => new JsonObject
        {
            ["id"] = f.Id, ["key"] = f.Id, ["name"] = f.Name, ["custom"] = f.Custom, ["orderable"] = true, ["navigable"] = true, ["searchable"] = true,
            ["clauseNames"] = f.Custom ? new JsonArray($"cf[{f.Id.Substring(12)}]", f.Name) : new JsonArray(f.Id),
            ["schema"] = f.Schema.DeepClone()
        };

        // Field description as createmeta and the transitions' screens give it, with allowed values from the state.
        public JsonObject FieldMetaJson(FieldDef f, Project p)
        {
            // Here only summary, project, issuetype and parent are ever marked required, and every
            // field offers just the set operation. In Jira, required comes from the field
            // configuration, and fields such as labels also list add and remove.
            var o = new JsonObject
            {
                ["required"] = f.Id is "summary" or "project" or "issuetype" or "parent", ["schema"] = f.Schema.DeepClone(), ["name"] = f.Name,
                ["key"] = f.Id, ["hasDefaultValue"] = false, ["operations"] = new JsonArray("set")
            };
            var allowed = AllowedValues(f, p);
            if (allowed != null)
                o["allowedValues"] = allowed.DeepClone();
            if (Str(f.Schema, "type") == "user")
                o["autoCompleteUrl"] = $"{BaseUrl}/rest/api/latest/user/search?username=";
            return o;
        }

        public JsonArray AllowedValues(FieldDef f, Project p) => f.Id switch
        {
            "priority" => Priorities,
            "resolution" => Resolutions,
            "issuetype" => new JsonArray(p.IssueTypes.Select(t => (JsonNode)IssueTypeByName(t)?.DeepClone()).ToArray()),
            "project" => new JsonArray(ProjectJson(p, false)),
            "components" => p.Components,
            "fixVersions" or "versions" => p.Versions,
            _ => f.AllowedValues
        };

        public JsonObject SprintJson(Sprint s) => new JsonObject
        {
            ["id"] = s.Id, ["self"] = $"{BaseUrl}/rest/agile/1.0/sprint/{s.Id}", ["state"] = s.State, ["name"] = s.Name,
            ["boardId"] = s.BoardId, ["originBoardId"] = s.BoardId
        };

        JsonObject IssueRef(Issue i) => new JsonObject
        {
            ["id"] = i.Id, ["key"] = i.Key, ["self"] = $"{BaseUrl}/rest/api/2/issue/{i.Id}",
            ["fields"] = new JsonObject
            {
                ["summary"] = i.Fields["summary"]?.DeepClone(), ["status"] = i.Fields["status"]?.DeepClone(),
                ["priority"] = i.Fields["priority"]?.DeepClone(), ["issuetype"] = i.Fields["issuetype"]?.DeepClone()
            }
        };

        public JsonObject AttachmentJson(Attachment a) => new JsonObject
        {
            ["self"] = $"{BaseUrl}/rest/api/2/attachment/{a.Id}", ["id"] = a.Id, ["filename"] = a.Filename,
            ["author"] = UserJson(UserByName(a.Author)), ["created"] = Time(a.Created), ["size"] = a.Bytes.Length, ["mimeType"] = a.MimeType,
            ["content"] = $"{BaseUrl}/secure/attachment/{a.Id}/{Uri.EscapeDataString(a.Filename)}"
        };

        static string Duration(long seconds)
        {
            if (seconds <= 0)
                return "0m";
            var parts = new List<string>();
            long w = seconds / (5 * 8 * 3600), d = seconds / (8 * 3600) % 5, h = seconds / 3600 % 8, m = seconds / 60 % 60;
            if (w > 0) parts.Add(w + "w");
            if (d > 0) parts.Add(d + "d");
            if (h > 0) parts.Add(h + "h");
            if (m > 0) parts.Add(m + "m");
            return string.Join(" ", parts);
        }

        // Jira durations: "1w 2d 3h 30m", a bare number meaning minutes; 1d = 8h, 1w = 5d.
        public static long ParseDuration(string text, string field)
        {
            text = (text ?? "").Trim();
            if (long.TryParse(text, out var minutes))
                return minutes * 60;
            long total = 0;
            foreach (var part in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.Length < 2 || !double.TryParse(part[..^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                    throw new JiraError(400, null, new() { [field] = "Invalid time duration entered." });
                total += (long)(n * part[^1] switch { 'w' => 144000, 'd' => 28800, 'h' => 3600, 'm' => 60, _ => throw new JiraError(400, null, new() { [field] = "Invalid time duration entered." }) });
            }
            return total;
        }

        /// <summary>
        /// Text is only HTML-escaped and split into paragraphs and line breaks here. Jira's wiki
        /// renderer also turns markup such as *bold* or {code} into HTML.
        /// </summary>
        public static string Render(string text) =>
            text == null ? null : "<p>" + WebUtility.HtmlEncode(text).Replace("\r\n", "\n").Replace("\n\n", "</p>\n\n<p>").Replace("\n", "<br/>\n").Replace("</p><br/>\n<br/>\n<p>", "</p>\n\n<p>") + "</p>";

        JsonObject CommentJson(JsonObject c, bool rendered)
        {
            var o = c.DeepClone().AsObject();
            o["author"] = UserJson(UserByName(Str(c, "author")));
            // The update author is always copied from the author here. Jira reports whoever last
            // edited the comment, which can be a different user.
            o["updateAuthor"] = o["author"].DeepClone();
            if (rendered)
                o["body"] = Render(Str(c, "body"));
            return o;
        }

        public JsonObject CommentsPage(Issue i, bool rendered) => new JsonObject
        {
            ["comments"] = new JsonArray(i.Comments.Select(c => (JsonNode)CommentJson(c, rendered)).ToArray()),
            ["maxResults"] = i.Comments.Count, ["total"] = i.Comments.Count, ["startAt"] = 0
        };

        public JsonObject WorklogJson(JsonObject w)
        {
            var o = w.DeepClone().AsObject();
            o["author"] = UserJson(UserByName(Str(w, "author")));
            // As with comments, the update author always mirrors the author here, while Jira
            // records the user who last changed the worklog.
            o["updateAuthor"] = o["author"].DeepClone();
            return o;
        }

        public JsonObject IssueJson(Issue i, string expand)
        {
            expand ??= "";
            var fields = new JsonObject();
            foreach (var f in FieldDefs)
                fields[f.Id] = i.Fields[f.Id]?.DeepClone();
            fields["created"] = Time(i.Created);
            fields["updated"] = Time(i.Updated);
            fields["labels"] ??= new JsonArray();
            fields["comment"] = CommentsPage(i, false);
            fields["worklog"] = new JsonObject
            {
                ["startAt"] = 0, ["maxResults"] = i.Worklogs.Count, ["total"] = i.Worklogs.Count,
                ["worklogs"] = new JsonArray(i.Worklogs.Select(w => (JsonNode)WorklogJson(w)).ToArray())
            };
            fields["attachment"] = new JsonArray(i.Attachments.Select(a => (JsonNode)AttachmentJson(a)).ToArray());
            var parentKey = Str(i.Fields["parent"], "key");
            var parent = parentKey == null ? null : Issues.FirstOrDefault(p => p.Key == parentKey);
            fields["parent"] = parent == null ? null : IssueRef(parent);
            fields["subtasks"] = new JsonArray(Issues.Where(s => Str(s.Fields["parent"], "key") == i.Key).Select(s => (JsonNode)IssueRef(s)).ToArray());
            var links = new JsonArray();
            foreach (var l in Links.Where(l => l.InwardKey == i.Key || l.OutwardKey == i.Key))
            {
                var type = LinkTypes.First(t => Str(t, "id") == l.TypeId).DeepClone();
                var link = new JsonObject { ["id"] = l.Id, ["self"] = $"{BaseUrl}/rest/api/2/issueLink/{l.Id}", ["type"] = type };
                // Seen from the inward side the link points outward, and the other way round.
                if (l.InwardKey == i.Key)
                    link["outwardIssue"] = IssueRef(Issues.First(o => o.Key == l.OutwardKey));
                else
                    link["inwardIssue"] = IssueRef(Issues.First(o => o.Key == l.InwardKey));
                links.Add(link);
            }
            fields["issuelinks"] = links;
            var tt = new JsonObject();
            if (i.OriginalEstimate >= 0)
            {
                tt["originalEstimate"] = Duration(i.OriginalEstimate);
                tt["originalEstimateSeconds"] = i.OriginalEstimate;
            }
            if (i.RemainingEstimate >= 0)
            {
                tt["remainingEstimate"] = Duration(i.RemainingEstimate);
                tt["remainingEstimateSeconds"] = i.RemainingEstimate;
            }
            if (i.TimeSpent > 0)
            {
                tt["timeSpent"] = Duration(i.TimeSpent);
                tt["timeSpentSeconds"] = i.TimeSpent;
            }
            fields["timetracking"] = tt;
            fields["timeoriginalestimate"] = i.OriginalEstimate >= 0 ? i.OriginalEstimate : null;
            fields["timeestimate"] = i.RemainingEstimate >= 0 ? i.RemainingEstimate : null;
            fields["timespent"] = i.TimeSpent > 0 ? i.TimeSpent : null;
            fields["aggregatetimespent"] = fields["timespent"]?.DeepClone();
            var sprintField = FieldByCustom("gh-sprint");
            if (sprintField != null)
                fields[sprintField.Id] = i.Sprints.Count == 0 ? null
                    : new JsonArray(i.Sprints.Select(id => Sprints.FirstOrDefault(s => s.Id == id)).Where(s => s != null).Select(s => (JsonNode)SprintJson(s)).ToArray());

            var o = new JsonObject
            {
                ["expand"] = "renderedFields,names,schema,operations,editmeta,changelog,versionedRepresentations",
                ["id"] = i.Id, ["self"] = $"{BaseUrl}/rest/api/2/issue/{i.Id}", ["key"] = i.Key, ["fields"] = fields
            };
            if (expand.Contains("renderedFields"))
            {
                var rendered = new JsonObject();
                foreach (var f in FieldDefs)
                    rendered[f.Id] = Str(f.Schema, "type") == "string" && i.Fields[f.Id] is JsonValue v ? Render(v.ToString()) : null;
                rendered["created"] = Time(i.Created);
                rendered["updated"] = Time(i.Updated);
                rendered["comment"] = CommentsPage(i, true);
                rendered["attachment"] = fields["attachment"].DeepClone();
                o["renderedFields"] = rendered;
            }
            if (expand.Contains("changelog"))
                o["changelog"] = new JsonObject
                {
                    ["startAt"] = 0, ["maxResults"] = i.Histories.Count, ["total"] = i.Histories.Count,
                    ["histories"] = new JsonArray(i.Histories.Select(h =>
                    {
                        var hj = h.DeepClone().AsObject();
                        hj["author"] = UserJson(UserByName(Str(h, "author")));
                        return (JsonNode)hj;
                    }).ToArray())
                };
            if (expand.Contains("names"))
                o["names"] = new JsonObject(FieldDefs.Select(f => KeyValuePair.Create(f.Id, (JsonNode)f.Name)));
            return o;
        }
    }
}
