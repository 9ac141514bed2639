// Stands in for a Jira server: issue create/update/transition/comment/worklog/delete on the in-memory
// state, with field values checked against the screens and allowed values, and changelog entries.
using System.Globalization;
using System.Text.Json.Nodes;

namespace JiraServer
{
    public partial class JiraState
    {
        const string NotOnScreen = "Field '{0}' cannot be set. It is not on the appropriate screen, or unknown.";

        public Issue CreateIssue(JsonObject fields, User by, string key = null, bool checkScreen = true)
        {
            var projectRef = fields["project"];
            var project = ProjectByKey(Str(projectRef, "key") ?? Str(projectRef, "id") ?? (projectRef as JsonValue)?.ToString())
                          ?? throw new JiraError(400, null, new() { ["project"] = "project is required" });
            var typeRef = fields["issuetype"] ?? throw new JiraError(400, null, new() { ["issuetype"] = "issue type is required" });
            var types = new JsonArray(project.IssueTypes.Select(t => (JsonNode)IssueTypeByName(t)?.DeepClone()).ToArray());
            JsonObject type;
            try
            {
                type = Find(types, typeRef, "issuetype");
            }
            catch (JiraError)
            {
                throw new JiraError(400, null, new() { ["issuetype"] = "valid issue type is required" });
            }
            var typeName = Str(type, "name");
            var subtask = (bool?)type["subtask"] == true;
            if (subtask != (fields["parent"] != null))
                throw new JiraError(400, null, new() { [subtask ? "parent" : "issuetype"] = subtask ? "Could not find issue by id or key." : "Only sub-task issue types may have a parent." });
            if (subtask)
            {
                var parentKey = Str(fields["parent"], "key") ?? Str(fields["parent"], "id");
                var parent = Issues.FirstOrDefault(i => i.Key == parentKey || i.Id == parentKey)
                             ?? throw new JiraError(400, null, new() { ["parent"] = "Could not find issue by id or key." });
                fields["parent"] = new JsonObject { ["key"] = parent.Key };
            }
            if (string.IsNullOrWhiteSpace(Str(fields, "summary")))
                throw new JiraError(400, null, new() { ["summary"] = "You must specify a summary of the issue." });

            var number = project.LastIssueNumber = Math.Max(project.LastIssueNumber, Issues.Where(i => i.ProjectKey == project.Key).Select(i => int.Parse(i.Key.Split('-')[1])).DefaultIfEmpty(0).Max()) + 1;
            var now = DateTimeOffset.UtcNow;
            // A key passed in is used as given; Jira itself always numbers new issues within the
            // project.
            var issue = new Issue { Id = NewId(), Key = key ?? $"{project.Key}-{number}", ProjectKey = project.Key, Created = now, Updated = now };
            issue.Fields["project"] = ProjectJson(project, false);
            issue.Fields["issuetype"] = type.DeepClone();
            issue.Fields["status"] = Find(Statuses, InitialStatus, "status").DeepClone();
            issue.Fields["resolution"] = null;
            issue.Fields["reporter"] = UserJson(by);
            // The stub picks the middle entry of the priority list as the starting priority,
            // whereas Jira uses its configured default priority.
            if (project.Fields.Contains("priority") && Priorities.Count > 0)
                issue.Fields["priority"] = Priorities[Priorities.Count / 2].DeepClone();
            if (subtask)
                issue.Fields["parent"] = fields["parent"].DeepClone();
            var rest = new JsonObject(fields.Where(kv => kv.Key is not ("project" or "issuetype" or "parent"))
                .Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone())));
            SetFields(issue, rest, checkScreen ? ScreenFields(project, typeName) : null, null);
            Issues.Add(issue);
            return issue;
        }

        // Checks every value first, then applies them all; each change becomes a changelog item when items is given.
        public void SetFields(Issue issue, JsonObject fields, List<string> screen, JsonArray items)
        {
            var project = ProjectByKey(issue.ProjectKey);
            var errors = new Dictionary<string, string>();
            var apply = new List<Action>();
            foreach (var (id, value) in fields)
            {
                var f = FieldById(id);
                if (f == null || (screen != null && !screen.Contains(id)) || id is "project" or "parent" or "status")
                {
                    errors[id] = string.Format(NotOnScreen, id);
                    continue;
                }
                try
                {
                    apply.Add(Setter(issue, f, value, project, items));
                }
                catch (JiraError e) when (e.Errors != null)
                {
                    foreach (var kv in e.Errors)
                        errors[id] = kv.Value;
                }
            }
            if (errors.Count > 0)
                throw new JiraError(400, null, errors);
            apply.ForEach(a => a());
            issue.Updated = DateTimeOffset.UtcNow;
        }

        Action Setter(Issue issue, FieldDef f, JsonNode value, Project project, JsonArray items)
        {
            var custom = Str(f.Schema, "custom") ?? "";
            if (f.Id == "timetracking")
            {
                long? original = Str(value, "originalEstimate") != null ? ParseDuration(Str(value, "originalEstimate"), f.Id) : null;
                long? remaining = Str(value, "remainingEstimate") != null ? ParseDuration(Str(value, "remainingEstimate"), f.Id) : null;
                return () =>
                {
                    if (original.HasValue)
                    {
                        Change(issue, "timeoriginalestimate", false, issue.OriginalEstimate, original, items);
                        issue.OriginalEstimate = original.Value;
                        if (!remaining.HasValue && issue.RemainingEstimate < 0)
                            issue.RemainingEstimate = original.Value;
                    }
                    if (remaining.HasValue)
                    {
                        Change(issue, "timeestimate", false, issue.RemainingEstimate, remaining, items);
                        issue.RemainingEstimate = remaining.Value;
                    }
                };
            }
            if (custom.EndsWith("gh-sprint"))
            {
                var ids = (value is JsonArray a ? a.ToList() : new List<JsonNode> { value }).Where(v => v != null)
                    .Select(v => int.TryParse(Str(v, "id") ?? v.ToString(), out var n) && Sprints.Any(s => s.Id == n) ? n
                        : throw new JiraError(400, null, new() { [f.Id] = $"Sprint with id '{v}' does not exist." })).ToList();
                return () =>
                {
                    Change(issue, "Sprint", true, string.Join(", ", issue.Sprints), string.Join(", ", ids), items);
                    issue.Sprints = ids;
                };
            }
            var normalized = Normalize(f, value, project);
            return () =>
            {
                Change(issue, f.Custom ? f.Name : f.Id, f.Custom, Display(issue.Fields[f.Id]), Display(normalized), items);
                issue.Fields[f.Id] = normalized;
            };
        }

        static void Change(Issue issue, string field, bool custom, object from, object to, JsonArray items)
        {
            string a = from is long l && l < 0 ? null : from?.ToString(), b = to?.ToString();
            a = a == "" ? null : a;
            b = b == "" ? null : b;
            if (items == null || a == b)
                return;
            items.Add(new JsonObject { ["field"] = field, ["fieldtype"] = custom ? "custom" : "jira", ["from"] = a, ["fromString"] = a, ["to"] = b, ["toString"] = b });
        }

        public static string Display(JsonNode v) => v switch
        {
            null => null,
            JsonArray a => a.Count == 0 ? null : string.Join(", ", a.Select(Display)),
            JsonObject o => Str(o, "name") ?? Str(o, "value") ?? Str(o, "key") ?? Str(o, "id"),
            _ => v.ToString()
        };

        JsonNode Normalize(FieldDef f, JsonNode v, Project p)
        {
            if (v == null)
                return null;
            if (Str(f.Schema, "type") != "array")
                return NormalizeOne(f, Str(f.Schema, "type"), v, p);
            if (v is not JsonArray a)
                throw new JiraError(400, null, new() { [f.Id] = "data was not an array" });
            return new JsonArray(a.Select(e => NormalizeOne(f, Str(f.Schema, "items"), e, p)).ToArray());
        }

        JsonNode NormalizeOne(FieldDef f, string type, JsonNode v, Project p)
        {
            if (v == null)
                return null;
            if ((Str(f.Schema, "custom") ?? "").EndsWith("gh-epic-link"))
            {
                var epic = (v as JsonValue)?.ToString();
                if (string.IsNullOrEmpty(epic))
                    return null;
                return Issues.Any(i => i.Key == epic) ? JsonValue.Create(epic) : throw new JiraError(400, null, new() { [f.Id] = $"Issue {epic} does not exist" });
            }
            switch (type)
            {
                case "user":
                    var name = Str(v, "name") ?? Str(v, "accountId") ?? Str(v, "key") ?? (v as JsonValue)?.ToString();
                    if (string.IsNullOrEmpty(name))
                        return null;
                    return UserJson(UserByName(name) ?? throw new JiraError(400, null, new() { [f.Id] = $"User '{name}' does not exist." }));
                case "group":
                    return new JsonObject { ["name"] = Str(v, "name") ?? v.ToString() };
                case "project":
                    var project = ProjectByKey(Str(v, "key") ?? Str(v, "id") ?? v.ToString())
                                  ?? throw new JiraError(400, null, new() { [f.Id] = "Specify a valid project ID or key" });
                    return ProjectJson(project, false);
                case "number":
                    return double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                        ? JsonValue.Create(n) : throw new JiraError(400, null, new() { [f.Id] = "Operation value must be a number" });
                case "date":
                    var s = v.ToString();
                    return s == "" ? null : DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                        ? JsonValue.Create(s) : throw new JiraError(400, null, new() { [f.Id] = "Error parsing date string: " + s });
                case "datetime":
                    return DateTimeOffset.TryParse(v.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt)
                        ? Time(dt) : throw new JiraError(400, null, new() { [f.Id] = "Error parsing time: " + v });
                case "string" when f.AllowedValues == null:
                    // Jira keeps an empty text as no value.
                    return v is JsonValue ? (v.ToString() == "" ? null : JsonValue.Create(v.ToString())) : throw new JiraError(400, null, new() { [f.Id] = "Operation value must be a string" });
            }
            var allowed = AllowedValues(f, p);
            if (allowed == null)
                return v.DeepClone();
            var match = Find(allowed, v, f.Id).DeepClone().AsObject();
            var children = match["children"]?.AsArray();
            match.Remove("children");
            if ((v as JsonObject)?["child"] is JsonNode child)
                match["child"] = Find(children, child, f.Id).DeepClone();
            return match;
        }

        JsonObject History(User by, JsonArray items) => new JsonObject
        {
            ["id"] = NewId(), ["author"] = by.Name, ["created"] = Time(DateTimeOffset.UtcNow), ["items"] = items
        };

        public void UpdateIssue(Issue issue, JsonObject body, User by)
        {
            // Update operations other than set, such as add, remove or edit, are skipped without
            // an error here, unlike Jira, which applies them.
            var fields = body["fields"]?.DeepClone().AsObject() ?? new JsonObject();
            // "update": {"field": [{"set": value}]} is taken as a plain set.
            foreach (var (id, ops) in body["update"]?.AsObject() ?? new JsonObject())
                foreach (var op in ops?.AsArray() ?? new JsonArray())
                    if (op is JsonObject o && o.TryGetPropertyValue("set", out var set))
                        fields[id] = set?.DeepClone();
            var items = new JsonArray();
            var project = ProjectByKey(issue.ProjectKey);
            var screen = ScreenFields(project, Str(issue.Fields["issuetype"], "name"));
            screen.Remove("project");
            screen.Remove("issuetype");
            SetFields(issue, fields, screen, items);
            if (items.Count > 0)
                issue.Histories.Add(History(by, items));
        }

        public IEnumerable<Transition> TransitionsOf(Issue issue)
        {
            var status = Str(issue.Fields["status"], "name");
            return Transitions.Where(t => t.From.Count == 0 || t.From.Contains(status));
        }

        public void DoTransition(Issue issue, JsonObject body, User by)
        {
            var id = Str(body["transition"], "id");
            var name = Str(body["transition"], "name");
            var t = TransitionsOf(issue).FirstOrDefault(x => x.Id == id || (id == null && x.Name == name))
                    ?? throw new JiraError(400, $"It seems that you have tried to perform a workflow operation ({id ?? name}) that is not valid for the current state of this issue ({issue.Key}). The likely cause is that somebody has changed the issue recently, please look at the issue history for details.");
            var fields = body["fields"]?.DeepClone().AsObject() ?? new JsonObject();
            var items = new JsonArray();
            var oldStatus = issue.Fields["status"];
            var newStatus = Find(Statuses, t.To, "status");
            SetFields(issue, fields, t.Fields, items);
            // The transition's own resolution rule applies when the request does not set one.
            if (!fields.ContainsKey("resolution") && t.Resolution != null && (t.Resolution == "" || issue.Fields["resolution"] == null))
                SetFields(issue, new JsonObject { ["resolution"] = t.Resolution == "" ? null : new JsonObject { ["name"] = t.Resolution } }, null, items);
            if (Str(oldStatus, "name") != Str(newStatus, "name"))
                items.Insert(0, new JsonObject
                {
                    ["field"] = "status", ["fieldtype"] = "jira", ["from"] = Str(oldStatus, "id"), ["fromString"] = Str(oldStatus, "name"),
                    ["to"] = Str(newStatus, "id"), ["toString"] = Str(newStatus, "name")
                });
            issue.Fields["status"] = newStatus.DeepClone();
            issue.Fields["resolutiondate"] = issue.Fields["resolution"] == null ? null : Time(DateTimeOffset.UtcNow);
            issue.Updated = DateTimeOffset.UtcNow;
            if (items.Count > 0)
                issue.Histories.Add(History(by, items));
        }

        public JsonObject AddComment(Issue issue, User by, string body)
        {
            if (string.IsNullOrWhiteSpace(body))
                throw new JiraError(400, null, new() { ["comment"] = "Comment body can not be empty!" });
            var now = Time(DateTimeOffset.UtcNow);
            var comment = new JsonObject
            {
                ["self"] = $"{BaseUrl}/rest/api/2/issue/{issue.Id}/comment/{nextId}", ["id"] = NewId(), ["author"] = by.Name,
                ["body"] = body, ["created"] = now, ["updated"] = now
            };
            issue.Comments.Add(comment);
            issue.Updated = DateTimeOffset.UtcNow;
            return CommentJson(comment, false);
        }

        public JsonObject AddWorklog(Issue issue, User by, JsonObject body, string adjustEstimate, string newEstimate, string reduceBy)
        {
            var spent = body["timeSpentSeconds"] != null ? (long)body["timeSpentSeconds"] : ParseDuration(Str(body, "timeSpent"), "timeLogged");
            if (spent <= 0)
                throw new JiraError(400, null, new() { ["timeLogged"] = "You must indicate the time spent working." });
            var items = new JsonArray();
            Change(issue, "timespent", false, issue.TimeSpent == 0 ? null : issue.TimeSpent, issue.TimeSpent + spent, items);
            issue.TimeSpent += spent;
            var remaining = (adjustEstimate ?? "auto") switch
            {
                "auto" => issue.RemainingEstimate < 0 ? -1 : Math.Max(0, issue.RemainingEstimate - spent),
                "new" => ParseDuration(newEstimate, "newEstimate"),
                "manual" => Math.Max(0, issue.RemainingEstimate - ParseDuration(reduceBy, "reduceBy")),
                _ => issue.RemainingEstimate
            };
            Change(issue, "timeestimate", false, issue.RemainingEstimate, remaining < 0 ? null : remaining, items);
            issue.RemainingEstimate = remaining;
            var now = Time(DateTimeOffset.UtcNow);
            var worklog = new JsonObject
            {
                ["self"] = $"{BaseUrl}/rest/api/2/issue/{issue.Id}/worklog/{nextId}", ["id"] = NewId(), ["issueId"] = issue.Id,
                ["author"] = by.Name, ["comment"] = Str(body, "comment") ?? "", ["created"] = now, ["updated"] = now,
                ["started"] = Str(body, "started") ?? now, ["timeSpent"] = Duration(spent), ["timeSpentSeconds"] = spent
            };
            issue.Worklogs.Add(worklog);
            issue.Histories.Add(History(by, items));
            issue.Updated = DateTimeOffset.UtcNow;
            return WorklogJson(worklog);
        }

        public void DeleteIssue(Issue issue, bool deleteSubtasks)
        {
            var subtasks = Issues.Where(s => Str(s.Fields["parent"], "key") == issue.Key).ToList();
            if (subtasks.Count > 0 && !deleteSubtasks)
                throw new JiraError(400, $"The issue '{issue.Key}' has subtasks.  You must specify the 'deleteSubtasks' parameter to delete this issue with subtasks.");
            foreach (var i in subtasks.Append(issue))
            {
                Issues.Remove(i);
                Links.RemoveAll(l => l.InwardKey == i.Key || l.OutwardKey == i.Key);
            }
        }
    }
}
