// Stands in for a Jira server: a small in-memory server for the Jira REST routes the synchroniser calls
// (server info, myself, projects, create metadata, issue types, statuses, resolutions, priorities, link
// types, fields, JQL search, issues with changelog and rendered fields, transitions, comments, worklogs,
// issue properties, attachments, remote links, issue links, users, boards and sprints), with Basic
// authentication against the seeded users. The add-on licence route always refuses.
// Start: dotnet run --project stubs/JiraServer -- --port 8090 [--data stubs/JiraServer/seed.json]
using System.Text;
using System.Text.Json.Nodes;
using JiraServer;

var port = 8090;
var data = Path.Combine(AppContext.BaseDirectory, "seed.json");
for (var a = 0; a < args.Length - 1; a++)
{
    if (args[a] == "--port")
        port = int.Parse(args[a + 1]);
    if (args[a] == "--data")
        data = args[a + 1];
}

// "dotnet run" may start in the project folder: a relative path is also tried from the caller's folder.
if (!File.Exists(data) && Environment.GetEnvironmentVariable("PWD") is string pwd && File.Exists(Path.Combine(pwd, data)))
    data = Path.Combine(pwd, data);
var state = JiraState.Load(data);
var gate = new SemaphoreSlim(1, 1);
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 100 * 1024 * 1024);
var app = builder.Build();

var jsonOptions = new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
IResult Json(JsonNode node, int status = 200) => Results.Text(node?.ToJsonString(jsonOptions) ?? "", "application/json", Encoding.UTF8, status);

IResult Fail(int status, string message, Dictionary<string, string> errors = null)
{
    var body = new JsonObject
    {
        ["errorMessages"] = message == null ? new JsonArray() : new JsonArray(message),
        ["errors"] = new JsonObject((errors ?? new()).Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value)))
    };
    return Json(body, status);
}

async Task<JsonObject> Body(HttpContext ctx)
{
    var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
    if (string.IsNullOrWhiteSpace(text))
        return new JsonObject();
    try
    {
        return JsonNode.Parse(text) as JsonObject ?? throw new JiraError(400, "Can not deserialize instance out of a non-object token");
    }
    catch (System.Text.Json.JsonException e)
    {
        throw new JiraError(400, "Unexpected character in the request body: " + e.Message);
    }
}

User Me(HttpContext ctx) => (User)ctx.Items["user"];
string Q(HttpContext ctx, string name) => ctx.Request.Query[name].FirstOrDefault();
int QInt(HttpContext ctx, string name, int fallback) => int.TryParse(Q(ctx, name), out var n) ? n : fallback;

// Basic authentication against the seeded users; one request at a time against the state.
app.Use(async (ctx, next) =>
{
    await gate.WaitAsync();
    try
    {
        // Each request sets the base URL in this stub from that request's scheme and host, so
        // serverInfo, self links and attachment links follow whatever address the caller used;
        // Jira reports its configured base URL whatever host the request came in on.
        state.BaseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
        var path = ctx.Request.Path.Value ?? "";
        var header = ctx.Request.Headers.Authorization.FirstOrDefault();
        User user = null;
        if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
        {
            string pair;
            try
            {
                pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            }
            catch (FormatException)
            {
                pair = "";
            }
            var colon = pair.IndexOf(':');
            user = colon < 0 ? null : state.Users.FirstOrDefault(u => u.Name == pair[..colon] && u.Password == pair[(colon + 1)..]);
            if (user == null)
            {
                ctx.Response.Headers["WWW-Authenticate"] = "Basic realm=\"protected-area\"";
                ctx.Response.Headers["X-Seraph-LoginReason"] = "AUTHENTICATED_FAILED";
                await Fail(401, "You are not authenticated. Authentication required to perform this operation.").ExecuteAsync(ctx);
                return;
            }
        }
        var anonymous = path.EndsWith("/serverInfo", StringComparison.OrdinalIgnoreCase);
        if (user == null && !anonymous)
        {
            ctx.Response.Headers["WWW-Authenticate"] = "Basic realm=\"protected-area\"";
            await Fail(401, "You are not authenticated. Authentication required to perform this operation.").ExecuteAsync(ctx);
            return;
        }
        var write = !HttpMethods.IsGet(ctx.Request.Method) && !path.EndsWith("/search", StringComparison.OrdinalIgnoreCase);
        // Permissions in this stub are one access level per seeded user, applied to every route
        // alike: "none" refuses everything and "read" refuses all but GET and search; Jira instead
        // checks project and global permissions for each operation.
        if (user != null && (user.Access == "none" || (user.Access == "read" && write)))
        {
            await Fail(403, $"User '{user.Name}' does not have the permission to perform this operation.").ExecuteAsync(ctx);
            return;
        }
        ctx.Items["user"] = user;
        try
        {
            await next(ctx);
        }
        catch (JiraError e)
        {
            await Fail(e.Status, e.Errors == null ? e.Message : null, e.Errors).ExecuteAsync(ctx);
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException && !ctx.Response.HasStarted)
        {
            // A request body of the wrong shape (an object where a string is expected, and so on).
            await Fail(400, "Can not deserialize the request: " + e.Message).ExecuteAsync(ctx);
        }
        catch (Exception e) when (!ctx.Response.HasStarted)
        {
            Console.WriteLine(e);
            await Fail(500, "Internal server error: " + e.Message).ExecuteAsync(ctx);
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {user?.Name ?? "-"} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
    }
    finally
    {
        gate.Release();
    }
});

foreach (var api in new[] { "/rest/api/latest", "/rest/api/2" })
{
    // -------------------------------------------------------- server, user, metadata
    app.MapGet(api + "/serverInfo", () =>
    {
        var info = state.ServerInfo.DeepClone().AsObject();
        info["baseUrl"] = state.BaseUrl;
        info["serverTime"] = JiraState.Time(DateTimeOffset.UtcNow);
        return Json(info);
    });
    app.MapGet(api + "/myself", (HttpContext ctx) => Json(state.UserJson(Me(ctx))));
    app.MapGet(api + "/project", () => Json(new JsonArray(state.Projects.Select(p => (JsonNode)state.ProjectJson(p, false)).ToArray())));
    app.MapGet(api + "/project/{key}", (string key) =>
        state.ProjectByKey(key) is Project p ? Json(state.ProjectJson(p, true)) : Fail(404, $"No project could be found with key '{key}'."));
    app.MapGet(api + "/issuetype", () => Json(state.IssueTypes));
    app.MapGet(api + "/status", () => Json(state.Statuses));
    app.MapGet(api + "/resolution", () => Json(state.Resolutions));
    app.MapGet(api + "/priority", () => Json(state.Priorities));
    app.MapGet(api + "/issueLinkType", () => Json(new JsonObject { ["issueLinkTypes"] = state.LinkTypes.DeepClone() }));
    app.MapGet(api + "/field", () => Json(new JsonArray(state.FieldDefs.Select(f => (JsonNode)state.FieldJson(f)).ToArray())));
    app.MapGet(api + "/issue/createmeta", (HttpContext ctx) =>
    {
        var keys = (Q(ctx, "projectKeys") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Concat((Q(ctx, "projectIds") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).ToList();
        var typeNames = (Q(ctx, "issuetypeNames") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var typeIds = (Q(ctx, "issuetypeIds") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
        var withFields = (Q(ctx, "expand") ?? "").Contains("projects.issuetypes.fields");
        var projects = new JsonArray();
        foreach (var p in state.Projects.Where(p => keys.Count == 0 || keys.Any(k => state.ProjectByKey(k) == p)))
        {
            var types = new JsonArray();
            foreach (var t in p.IssueTypes.Select(state.IssueTypeByName).Where(t => t != null))
            {
                if ((typeNames.Length > 0 && !typeNames.Contains(JiraState.Str(t, "name"))) || (typeIds.Length > 0 && !typeIds.Contains(JiraState.Str(t, "id"))))
                    continue;
                var type = t.DeepClone().AsObject();
                if (withFields)
                    type["fields"] = new JsonObject(state.ScreenFields(p, JiraState.Str(t, "name")).Select(state.FieldById).Where(f => f != null)
                        .Select(f => KeyValuePair.Create(f.Id, (JsonNode)state.FieldMetaJson(f, p))));
                types.Add(type);
            }
            var project = state.ProjectJson(p, false);
            project["issuetypes"] = types;
            projects.Add(project);
        }
        return Json(new JsonObject { ["expand"] = "projects", ["projects"] = projects });
    });

    // -------------------------------------------------------- search and issues
    async Task<IResult> Search(HttpContext ctx, JsonObject body)
    {
        var startAt = body["startAt"] != null ? (int)body["startAt"] : QInt(ctx, "startAt", 0);
        var max = body["maxResults"] != null ? (int)body["maxResults"] : QInt(ctx, "maxResults", 50);
        var expand = JiraState.Str(body, "expand") ?? (body["expand"] is JsonArray ea ? string.Join(",", ea) : Q(ctx, "expand"));
        var found = Jql.Search(state, Me(ctx), JiraState.Str(body, "jql") ?? Q(ctx, "jql"));
        var page = found.Skip(Math.Max(0, startAt)).Take(Math.Max(0, max)).Select(i => (JsonNode)state.IssueJson(i, expand)).ToArray();
        return await Task.FromResult(Json(new JsonObject
        {
            ["expand"] = "schema,names", ["startAt"] = startAt, ["maxResults"] = max, ["total"] = found.Count, ["issues"] = new JsonArray(page)
        }));
    }
    app.MapPost(api + "/search", async Task<IResult> (HttpContext ctx) => await Search(ctx, await Body(ctx)));
    app.MapGet(api + "/search", async Task<IResult> (HttpContext ctx) => await Search(ctx, new JsonObject()));

    app.MapGet(api + "/issue/{key}", (HttpContext ctx, string key) => Json(state.IssueJson(state.IssueByKey(key), Q(ctx, "expand"))));
    app.MapPost(api + "/issue", async (HttpContext ctx) =>
    {
        var body = await Body(ctx);
        var issue = state.CreateIssue(body["fields"]?.AsObject() ?? new JsonObject(), Me(ctx));
        return Json(new JsonObject { ["id"] = issue.Id, ["key"] = issue.Key, ["self"] = $"{state.BaseUrl}/rest/api/2/issue/{issue.Id}" }, 201);
    });
    app.MapPut(api + "/issue/{key}", async (HttpContext ctx, string key) =>
    {
        var issue = state.IssueByKey(key);
        state.UpdateIssue(issue, await Body(ctx), Me(ctx));
        return Results.NoContent();
    });
    app.MapDelete(api + "/issue/{key}", (HttpContext ctx, string key) =>
    {
        state.DeleteIssue(state.IssueByKey(key), Q(ctx, "deleteSubtasks") == "true");
        return Results.NoContent();
    });

    // -------------------------------------------------------- workflow
    app.MapGet(api + "/issue/{key}/transitions", (HttpContext ctx, string key) =>
    {
        var issue = state.IssueByKey(key);
        var project = state.ProjectByKey(issue.ProjectKey);
        var withFields = (Q(ctx, "expand") ?? "").Contains("transitions.fields");
        var list = new JsonArray();
        foreach (var t in state.TransitionsOf(issue))
        {
            var o = new JsonObject { ["id"] = t.Id, ["name"] = t.Name, ["to"] = state.Find(state.Statuses, t.To, "status").DeepClone() };
            if (withFields)
                o["fields"] = new JsonObject(t.Fields.Select(state.FieldById).Where(f => f != null)
                    .Select(f => KeyValuePair.Create(f.Id, (JsonNode)state.FieldMetaJson(f, project))));
            list.Add(o);
        }
        return Json(new JsonObject { ["expand"] = "transitions", ["transitions"] = list });
    });
    app.MapPost(api + "/issue/{key}/transitions", async (HttpContext ctx, string key) =>
    {
        var issue = state.IssueByKey(key);
        state.DoTransition(issue, await Body(ctx), Me(ctx));
        return Results.NoContent();
    });

    // -------------------------------------------------------- comments, worklogs, properties
    app.MapGet(api + "/issue/{key}/comment", (string key) => Json(state.CommentsPage(state.IssueByKey(key), false)));
    app.MapPost(api + "/issue/{key}/comment", async (HttpContext ctx, string key) =>
    {
        var issue = state.IssueByKey(key);
        return Json(state.AddComment(issue, Me(ctx), JiraState.Str(await Body(ctx), "body")), 201);
    });
    app.MapGet(api + "/issue/{key}/worklog", (string key) =>
    {
        var issue = state.IssueByKey(key);
        return Json(new JsonObject
        {
            ["startAt"] = 0, ["maxResults"] = issue.Worklogs.Count, ["total"] = issue.Worklogs.Count,
            ["worklogs"] = new JsonArray(issue.Worklogs.Select(w => (JsonNode)state.WorklogJson(w)).ToArray())
        });
    });
    app.MapPost(api + "/issue/{key}/worklog", async (HttpContext ctx, string key) =>
    {
        var issue = state.IssueByKey(key);
        var body = await Body(ctx);
        return Json(state.AddWorklog(issue, Me(ctx), body, Q(ctx, "adjustEstimate"), Q(ctx, "newEstimate"), Q(ctx, "reduceBy")), 201);
    });
    app.MapGet(api + "/issue/{key}/properties", (string key) =>
    {
        var issue = state.IssueByKey(key);
        return Json(new JsonObject
        {
            ["keys"] = new JsonArray(issue.Properties.Keys.Select(k => (JsonNode)new JsonObject
            {
                ["self"] = $"{state.BaseUrl}/rest/api/2/issue/{issue.Id}/properties/{k}", ["key"] = k
            }).ToArray())
        });
    });
    app.MapGet(api + "/issue/{key}/properties/{prop}", (string key, string prop) =>
    {
        var issue = state.IssueByKey(key);
        return issue.Properties.TryGetValue(prop, out var value)
            ? Json(new JsonObject { ["key"] = prop, ["value"] = value.DeepClone() })
            : Fail(404, $"Property with key '{prop}' not found.");
    });
    app.MapPut(api + "/issue/{key}/properties/{prop}", async (HttpContext ctx, string key, string prop) =>
    {
        var issue = state.IssueByKey(key);
        var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        JsonNode value;
        try
        {
            value = JsonNode.Parse(text);
        }
        catch (System.Text.Json.JsonException)
        {
            return Fail(400, "The property value has to be a valid, non-empty JSON.");
        }
        var existed = issue.Properties.ContainsKey(prop);
        issue.Properties[prop] = value;
        return Results.StatusCode(existed ? 200 : 201);
    });
    app.MapDelete(api + "/issue/{key}/properties/{prop}", (string key, string prop) =>
        state.IssueByKey(key).Properties.Remove(prop) ? Results.NoContent() : Fail(404, $"Property with key '{prop}' not found."));

    // -------------------------------------------------------- attachments, remote links, issue links
    app.MapPost(api + "/issue/{key}/attachments", async (HttpContext ctx, string key) =>
    {
        var issue = state.IssueByKey(key);
        if (!string.Equals(ctx.Request.Headers["X-Atlassian-Token"].FirstOrDefault(), "nocheck", StringComparison.OrdinalIgnoreCase))
            return Fail(403, "XSRF check failed");
        if (!ctx.Request.HasFormContentType)
            return Fail(415, "Unsupported Media Type: multipart/form-data expected");
        var form = await ctx.Request.ReadFormAsync();
        if (form.Files.Count == 0)
            return Fail(400, "No file was attached (form part 'file').");
        var added = new JsonArray();
        foreach (var file in form.Files)
        {
            using var ms = new MemoryStream();
            await file.CopyToAsync(ms);
            var attachment = new Attachment
            {
                Id = state.NewId(), Filename = Path.GetFileName(file.FileName), MimeType = file.ContentType ?? "application/octet-stream",
                Author = Me(ctx).Name, Bytes = ms.ToArray(), Created = DateTimeOffset.UtcNow
            };
            issue.Attachments.Add(attachment);
            added.Add(state.AttachmentJson(attachment));
        }
        issue.Updated = DateTimeOffset.UtcNow;
        return Json(added);
    });
    app.MapGet(api + "/attachment/{id}", (string id) =>
        state.Issues.SelectMany(i => i.Attachments).FirstOrDefault(a => a.Id == id) is Attachment a
            ? Json(state.AttachmentJson(a)) : Fail(404, $"The attachment with id '{id}' does not exist"));
    app.MapDelete(api + "/attachment/{id}", (string id) =>
        state.Issues.Any(i => i.Attachments.RemoveAll(a => a.Id == id) > 0) ? Results.NoContent() : Fail(404, $"The attachment with id '{id}' does not exist"));

    app.MapGet(api + "/issue/{key}/remotelink", (string key) =>
        Json(new JsonArray(state.IssueByKey(key).RemoteLinks.Select(l => l.DeepClone()).ToArray())));
    app.MapPost(api + "/issue/{key}/remotelink", async (HttpContext ctx, string key) =>
    {
        var issue = state.IssueByKey(key);
        var body = await Body(ctx);
        if (JiraState.Str(body["object"], "url") == null || JiraState.Str(body["object"], "title") == null)
            return Fail(400, null, new() { ["object"] = "'url' and 'title' are required." });
        var globalId = JiraState.Str(body, "globalId");
        var existing = globalId == null ? null : issue.RemoteLinks.FirstOrDefault(l => JiraState.Str(l, "globalId") == globalId);
        var id = existing != null ? JiraState.Str(existing, "id") : state.NewId();
        var link = body.DeepClone().AsObject();
        link["id"] = int.Parse(id);
        link["self"] = $"{state.BaseUrl}/rest/api/2/issue/{issue.Key}/remotelink/{id}";
        if (existing != null)
            issue.RemoteLinks[issue.RemoteLinks.IndexOf(existing)] = link;
        else
            issue.RemoteLinks.Add(link);
        issue.Updated = DateTimeOffset.UtcNow;
        return Json(new JsonObject { ["id"] = int.Parse(id), ["self"] = JiraState.Str(link, "self") }, existing != null ? 200 : 201);
    });
    app.MapDelete(api + "/issue/{key}/remotelink/{id}", (string key, string id) =>
        state.IssueByKey(key).RemoteLinks.RemoveAll(l => JiraState.Str(l, "id") == id) > 0 ? Results.NoContent() : Fail(404, "No remote link with the given id."));

    app.MapPost(api + "/issueLink", async (HttpContext ctx) =>
    {
        var body = await Body(ctx);
        var type = state.Find(state.LinkTypes, body["type"], "issueLinkType");
        var inward = state.IssueByKey(JiraState.Str(body["inwardIssue"], "key") ?? JiraState.Str(body["inwardIssue"], "id"));
        var outward = state.IssueByKey(JiraState.Str(body["outwardIssue"], "key") ?? JiraState.Str(body["outwardIssue"], "id"));
        if (!state.Links.Any(l => l.TypeId == JiraState.Str(type, "id") && l.InwardKey == inward.Key && l.OutwardKey == outward.Key))
            state.Links.Add(new IssueLink { Id = state.NewId(), TypeId = JiraState.Str(type, "id"), InwardKey = inward.Key, OutwardKey = outward.Key });
        inward.Updated = outward.Updated = DateTimeOffset.UtcNow;
        if (JiraState.Str(body["comment"], "body") is string comment)
            state.AddComment(inward, Me(ctx), comment);
        return Results.StatusCode(201);
    });
    app.MapGet(api + "/issueLink/{id}", (string id) =>
    {
        var l = state.Links.FirstOrDefault(x => x.Id == id);
        if (l == null)
            return Fail(404, $"No issue link with id '{id}' exists.");
        return Json(new JsonObject
        {
            ["id"] = l.Id, ["type"] = state.LinkTypes.First(t => JiraState.Str(t, "id") == l.TypeId).DeepClone(),
            ["inwardIssue"] = new JsonObject { ["key"] = l.InwardKey }, ["outwardIssue"] = new JsonObject { ["key"] = l.OutwardKey }
        });
    });
    app.MapDelete(api + "/issueLink/{id}", (string id) =>
        state.Links.RemoveAll(l => l.Id == id) > 0 ? Results.NoContent() : Fail(404, $"No issue link with id '{id}' exists."));

    // -------------------------------------------------------- users
    IResult Users(HttpContext ctx, IEnumerable<User> users)
    {
        var start = QInt(ctx, "startAt", 0);
        var max = QInt(ctx, "maxResults", 50);
        return Json(new JsonArray(users.Where(u => u.Access != "none").Skip(start).Take(max).Select(u => (JsonNode)state.UserJson(u)).ToArray()));
    }
    bool Matches(User u, string text) => string.IsNullOrEmpty(text)
        || new[] { u.Name, u.DisplayName, u.EmailAddress, u.AccountId }.Any(v => v != null && v.StartsWith(text, StringComparison.OrdinalIgnoreCase));
    app.MapGet(api + "/user/assignable/search", (HttpContext ctx) =>
    {
        var key = Q(ctx, "project") ?? JiraState.Str(state.Issues.FirstOrDefault(i => i.Key == Q(ctx, "issueKey"))?.Fields["project"], "key");
        var project = state.ProjectByKey(key);
        if (project == null)
            return Fail(404, $"No project could be found with key '{key}'.");
        var text = Q(ctx, "username") ?? Q(ctx, "query");
        return Users(ctx, state.Users.Where(u => (project.Assignable.Count == 0 || project.Assignable.Contains(u.Name)) && Matches(u, text)));
    });
    app.MapGet(api + "/user/search", (HttpContext ctx) => Users(ctx, state.Users.Where(u => Matches(u, Q(ctx, "username") ?? Q(ctx, "query")))));
    app.MapGet(api + "/users/search", (HttpContext ctx) =>
    {
        // The query may be "project=KEY" (as the code sends it): the project's assignable users.
        var query = Q(ctx, "query") ?? "";
        var project = query.StartsWith("project=") ? state.ProjectByKey(query.Substring(8)) : null;
        return Users(ctx, state.Users.Where(u => project != null
            ? project.Assignable.Count == 0 || project.Assignable.Contains(u.Name)
            : Matches(u, query)));
    });
    app.MapGet(api + "/user", (HttpContext ctx) =>
    {
        var wanted = Q(ctx, "username") ?? Q(ctx, "key") ?? Q(ctx, "accountId");
        var user = state.Users.FirstOrDefault(u => u.Name == wanted || u.AccountId == wanted);
        return user != null ? Json(state.UserJson(user)) : Fail(404, $"The user named '{wanted}' does not exist");
    });
    // The key returned here is always the username in this stub, whereas in Jira a user's key can
    // differ from the username, for example after a rename.
    app.MapGet(api + "/user/bulk/migration", (HttpContext ctx) =>
        Json(new JsonArray(ctx.Request.Query["username"].Concat(ctx.Request.Query["key"])
            .Select(n => state.Users.FirstOrDefault(u => u.Name == n)).Where(u => u != null)
            .Select(u => (JsonNode)new JsonObject { ["username"] = u.Name, ["key"] = u.Name, ["accountId"] = u.AccountId }).ToArray())));
}

// ------------------------------------------------------------ attachment content
app.MapGet("/secure/attachment/{id}/{name}", (string id, string name) =>
    state.Issues.SelectMany(i => i.Attachments).FirstOrDefault(a => a.Id == id) is Attachment a
        ? Results.File(a.Bytes, a.MimeType, a.Filename) : Fail(404, "Attachment not found"));

// ------------------------------------------------------------ boards and sprints
IResult Page(HttpContext ctx, IEnumerable<JsonNode> items)
{
    var all = items.ToList();
    var start = QInt(ctx, "startAt", 0);
    var max = QInt(ctx, "maxResults", 50);
    var page = all.Skip(start).Take(max).ToArray();
    return Json(new JsonObject
    {
        ["maxResults"] = max, ["startAt"] = start, ["total"] = all.Count, ["isLast"] = start + page.Length >= all.Count, ["values"] = new JsonArray(page)
    });
}
void MoveToSprint(string[] keys, int? sprintId)
{
    var issues = keys.Select(state.IssueByKey).ToList();
    foreach (var issue in issues)
    {
        // Moving replaces the issue's whole sprint list with the one target sprint, or empties it
        // for the backlog; in Jira an issue keeps its closed sprints in the Sprint field when it
        // is moved to another sprint or to the backlog.
        issue.Sprints = sprintId.HasValue ? new List<int> { sprintId.Value } : new List<int>();
        issue.Updated = DateTimeOffset.UtcNow;
    }
}
string[] Keys(JsonNode list) => (list as JsonArray ?? new JsonArray()).Select(k => k.ToString()).ToArray();

app.MapGet("/rest/agile/{version}/board", (HttpContext ctx) =>
    Page(ctx, state.Boards.Where(b => Q(ctx, "type") == null || b.Type == Q(ctx, "type"))
        .Select(b => new JsonObject { ["id"] = b.Id, ["self"] = $"{state.BaseUrl}/rest/agile/1.0/board/{b.Id}", ["name"] = b.Name, ["type"] = b.Type })));
app.MapGet("/rest/agile/{version}/board/{boardId:int}/sprint", (HttpContext ctx, int boardId) =>
    state.Boards.Any(b => b.Id == boardId)
        ? Page(ctx, state.Sprints.Where(s => s.BoardId == boardId && (Q(ctx, "state") == null || Q(ctx, "state").Split(',').Contains(s.State))).Select(state.SprintJson))
        : Fail(404, $"Board does not exist or you do not have permission to see it."));
app.MapPost("/rest/agile/{version}/sprint/{sprintId:int}/issue", async (HttpContext ctx, int sprintId) =>
{
    if (!state.Sprints.Any(s => s.Id == sprintId))
        return Fail(404, "Sprint does not exist");
    MoveToSprint(Keys((await Body(ctx))["issues"]), sprintId);
    return Results.NoContent();
});
app.MapPost("/rest/agile/{version}/backlog/issue", async (HttpContext ctx) =>
{
    MoveToSprint(Keys((await Body(ctx))["issues"]), null);
    return Results.NoContent();
});
app.MapGet("/rest/greenhopper/1.0/rapidview", () => Json(new JsonObject
{
    ["views"] = new JsonArray(state.Boards.Select(b => (JsonNode)new JsonObject
    {
        // Every board is reported as editable here, whatever the calling user may do; in Jira,
        // canEdit depends on the user's permissions on the board.
        ["id"] = b.Id, ["name"] = b.Name, ["canEdit"] = true, ["sprintSupportEnabled"] = b.Type == "scrum"
    }).ToArray())
}));
app.MapGet("/rest/greenhopper/1.0/sprintquery/{boardId:int}", (int boardId) =>
    state.Boards.Any(b => b.Id == boardId)
        ? Json(new JsonObject
        {
            ["rapidViewId"] = boardId,
            ["sprints"] = new JsonArray(state.Sprints.Where(s => s.BoardId == boardId).Select(s => (JsonNode)new JsonObject
            {
                // The linked pages count is always zero in this stub, where Jira counts the pages
                // actually linked to the sprint.
                ["id"] = s.Id, ["name"] = s.Name, ["state"] = s.State.ToUpperInvariant(), ["linkedPagesCount"] = 0
            }).ToArray())
        })
        : Fail(404, "Board does not exist"));
app.MapPut("/rest/greenhopper/1.0/sprint/rank", async (HttpContext ctx) =>
{
    var body = await Body(ctx);
    int? sprintId = body["id"] is JsonValue v ? (int)v : null;
    if (sprintId.HasValue && !state.Sprints.Any(s => s.Id == sprintId))
        return Fail(400, "Sprint does not exist");
    MoveToSprint(Keys(body["issueKeys"]), (bool?)body["addToBacklog"] == true ? null : sprintId);
    return Results.NoContent();
});

// ------------------------------------------------------------ add-on licence: always refuses
// The synchroniser asks its Jira add-on whether this instance is licensed; this stand-in has no such
// add-on licence, so the answer is "not allowed" whatever the request says.
app.MapGet("/rest/{addon}/1.0/sync/information", () => Json(new JsonObject
{
    ["error"] = false, ["allowed"] = false, ["isEvaluation"] = false, ["pluginVersion"] = "stand-in"
}));

app.MapFallback((HttpContext ctx) => Fail(404, $"No route for {ctx.Request.Method} {ctx.Request.Path} in this Jira stand-in."));

Console.WriteLine($"Jira stand-in listening on http://127.0.0.1:{port} (seed: {data})");
app.Run();
