// Stands in for a Jira server: a small JQL evaluator over the in-memory issues (clauses joined with
// and/or/not and parentheses; =, !=, in, not in, is [not] empty, ~, <, <=, >, >=; order by), dates read
// in the searching user's time zone.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace JiraServer
{
    public class Jql
    {
        readonly JiraState s;
        readonly TimeZoneInfo zone;
        readonly List<(string Text, bool Quoted)> tokens = new();
        int pos;

        static readonly string[] DateFields = { "updated", "created", "resolutiondate", "resolved", "duedate" };

        Jql(JiraState state, User user, string query)
        {
            s = state;
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(user?.TimeZone ?? "");
            }
            catch (Exception)
            {
                zone = TimeZoneInfo.Local;
            }
            Tokenize(query ?? "");
        }

        public static List<Issue> Search(JiraState state, User user, string query)
        {
            var q = new Jql(state, user, query);
            Func<Issue, bool> filter = _ => true;
            if (q.pos < q.tokens.Count && !q.IsWord("order"))
                filter = q.ParseOr();
            // The user is used here only to pick the time zone for dates. Every issue is searched,
            // while Jira returns only the issues the searching user has permission to browse.
            var result = state.Issues.Where(filter).ToList();
            if (q.IsWord("order"))
            {
                q.pos++;
                q.ExpectWord("by");
                var keys = new List<(string Field, bool Desc)>();
                do
                {
                    var field = q.Next("a field to order by").Text;
                    var desc = false;
                    if (q.IsWord("asc") || q.IsWord("desc"))
                        desc = q.tokens[q.pos++].Text.Equals("desc", StringComparison.OrdinalIgnoreCase);
                    q.Field(field);
                    keys.Add((field, desc));
                } while (q.Take(","));
                result.Sort((a, b) =>
                {
                    foreach (var (field, desc) in keys)
                    {
                        var c = q.Compare(field, a, b);
                        if (c != 0)
                            return desc ? -c : c;
                    }
                    return 0;
                });
            }
            else
                result = result.OrderByDescending(i => i.Created).ThenByDescending(i => int.Parse(i.Id)).ToList();
            if (q.pos < q.tokens.Count)
                throw Error($"Error in the JQL Query: Expecting either 'OR' or 'AND' but got '{q.tokens[q.pos].Text}'.");
            return result;
        }

        static JiraError Error(string message) => new JiraError(400, message);

        void Tokenize(string q)
        {
            for (var i = 0; i < q.Length;)
            {
                var c = q[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c is '"' or '\'')
                {
                    var sb = new StringBuilder();
                    for (i++; i < q.Length && q[i] != c; i++)
                        sb.Append(q[i] == '\\' && i + 1 < q.Length ? q[++i] : q[i]);
                    if (i >= q.Length)
                        throw Error("Error in the JQL Query: The quoted string has not been completed.");
                    i++;
                    tokens.Add((sb.ToString(), true));
                }
                else if (c is '(' or ')' or ',')
                {
                    tokens.Add((c.ToString(), false));
                    i++;
                }
                else if (c is '=' or '!' or '<' or '>' or '~')
                {
                    var op = i + 1 < q.Length && q[i + 1] is '=' or '~' && c != '=' && c != '~' ? q.Substring(i, 2) : c.ToString();
                    tokens.Add((op, false));
                    i += op.Length;
                }
                else
                {
                    var start = i;
                    while (i < q.Length && !char.IsWhiteSpace(q[i]) && "()\",'=!<>~".IndexOf(q[i]) < 0)
                        i++;
                    tokens.Add((q.Substring(start, i - start), false));
                }
            }
        }

        bool IsWord(string w) => pos < tokens.Count && !tokens[pos].Quoted && tokens[pos].Text.Equals(w, StringComparison.OrdinalIgnoreCase);

        bool Take(string w)
        {
            if (!IsWord(w))
                return false;
            pos++;
            return true;
        }

        void ExpectWord(string w)
        {
            if (!Take(w))
                throw Error($"Error in the JQL Query: Expecting '{w}'.");
        }

        (string Text, bool Quoted) Next(string what) =>
            pos < tokens.Count ? tokens[pos++] : throw Error($"Error in the JQL Query: Expecting {what} but reached the end of the query.");

        Func<Issue, bool> ParseOr()
        {
            var left = ParseAnd();
            while (Take("or"))
            {
                var l = left;
                var r = ParseAnd();
                left = i => l(i) || r(i);
            }
            return left;
        }

        Func<Issue, bool> ParseAnd()
        {
            var left = ParseUnary();
            while (Take("and"))
            {
                var l = left;
                var r = ParseUnary();
                left = i => l(i) && r(i);
            }
            return left;
        }

        Func<Issue, bool> ParseUnary()
        {
            if (Take("not"))
            {
                var inner = ParseUnary();
                return i => !inner(i);
            }
            if (Take("("))
            {
                var inner = ParseOr();
                if (!Take(")"))
                    throw Error("Error in the JQL Query: Expecting ')'.");
                return inner;
            }
            return ParseClause();
        }

        Func<Issue, bool> ParseClause()
        {
            var field = Next("a field name").Text;
            var values = Field(field);
            string op;
            if (Take("in"))
                op = "in";
            else if (Take("not"))
            {
                ExpectWord("in");
                op = "not in";
            }
            else if (Take("is"))
                op = Take("not") ? "is not" : "is";
            else
            {
                op = Next("an operator").Text;
                if (op is not ("=" or "!=" or "~" or "!~" or "<" or "<=" or ">" or ">="))
                    throw Error($"Error in the JQL Query: Expecting operator but got '{op}'.");
            }
            var operands = new List<string>();
            if (op is "in" or "not in")
            {
                if (!Take("("))
                    throw Error("Error in the JQL Query: Expecting '(' after IN.");
                do
                    operands.Add(Next("a value").Text);
                while (Take(","));
                if (!Take(")"))
                    throw Error("Error in the JQL Query: Expecting ')' to close the list.");
            }
            else
            {
                // A bare word is taken as the value as it stands, so a JQL function such as
                // currentUser() leaves its parentheses as stray tokens and the query fails. Jira
                // evaluates such functions.
                var operand = Next("a value");
                if (!operand.Quoted && (operand.Text.Equals("empty", StringComparison.OrdinalIgnoreCase) || operand.Text.Equals("null", StringComparison.OrdinalIgnoreCase)))
                    op = op is "=" or "is" ? "is" : op is "!=" or "is not" ? "is not" : throw Error("Error in the JQL Query: EMPTY needs IS or IS NOT.");
                else if (op is "is" or "is not")
                    throw Error("Error in the JQL Query: IS takes only EMPTY or NULL.");
                else
                    operands.Add(operand.Text);
            }
            CheckValues(field, operands);

            var key = field.ToLowerInvariant();
            if (DateFields.Contains(key) && op is not ("is" or "is not"))
            {
                var limits = operands.Select(o => ParseDate(field, o)).ToList();
                return i =>
                {
                    var t = DateOf(key, i);
                    if (t == null)
                        return false;
                    return op switch
                    {
                        "=" or "in" => limits.Contains(t.Value), "!=" or "not in" => !limits.Contains(t.Value),
                        "<" => t < limits[0], "<=" => t <= limits[0], ">" => t > limits[0], ">=" => t >= limits[0],
                        _ => throw Error($"Error in the JQL Query: The operator '{op}' is not supported by the '{field}' field.")
                    };
                };
            }
            return i =>
            {
                var have = values(i).Where(v => v != null).ToList();
                bool Eq(string o) => have.Any(h => h.Equals(o, StringComparison.OrdinalIgnoreCase)
                                                   || (key == "resolution" && o.Equals("unresolved", StringComparison.OrdinalIgnoreCase) && have.Count == 0));
                int? Cmp() => have.Select(h => double.TryParse(h, NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
                                              && double.TryParse(operands[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) ? a.CompareTo(b) : (int?)null)
                    .FirstOrDefault(c => c != null);
                // The ~ and !~ operators are plain case-insensitive substring tests here, after
                // leading and trailing * are trimmed. Jira runs a word-based text search with
                // stemming instead.
                return op switch
                {
                    "is" => have.Count == 0, "is not" => have.Count > 0,
                    "=" or "in" => operands.Any(Eq) || (key == "resolution" && have.Count == 0 && operands.Any(o => o.Equals("unresolved", StringComparison.OrdinalIgnoreCase))),
                    "!=" or "not in" => have.Count > 0 && !operands.Any(Eq),
                    "~" => have.Any(h => h.Contains(operands[0].Trim('*'), StringComparison.OrdinalIgnoreCase)),
                    "!~" => !have.Any(h => h.Contains(operands[0].Trim('*'), StringComparison.OrdinalIgnoreCase)),
                    "<" => Cmp() < 0, "<=" => Cmp() <= 0, ">" => Cmp() > 0, ">=" => Cmp() >= 0,
                    _ => false
                };
            };
        }

        // Jira refuses values that name no project, issue type, status or resolution.
        void CheckValues(string field, List<string> operands)
        {
            JsonArray list = field.ToLowerInvariant() switch
            {
                "project" => new JsonArray(s.Projects.Select(p => (JsonNode)new JsonObject { ["id"] = p.Id, ["name"] = p.Name, ["key"] = p.Key }).ToArray()),
                "issuetype" or "type" => s.IssueTypes,
                "status" => s.Statuses,
                "resolution" => s.Resolutions,
                _ => null
            };
            if (list == null)
                return;
            foreach (var o in operands)
                if (!(field.Equals("resolution", StringComparison.OrdinalIgnoreCase) && o.Equals("unresolved", StringComparison.OrdinalIgnoreCase))
                    && !list.Any(e => new[] { JiraState.Str(e, "id"), JiraState.Str(e, "name"), JiraState.Str(e, "key") }.Any(v => string.Equals(v, o, StringComparison.OrdinalIgnoreCase))))
                    throw Error($"The value '{o}' does not exist for the field '{field}'.");
        }

        DateTimeOffset ParseDate(string field, string text)
        {
            var m = System.Text.RegularExpressions.Regex.Match(text.Trim(), @"^([-+]?)((\d+[wdhm]\s*)+)$");
            if (m.Success)
            {
                var seconds = 0L;
                foreach (System.Text.RegularExpressions.Match part in System.Text.RegularExpressions.Regex.Matches(m.Groups[2].Value, @"(\d+)([wdhm])"))
                    seconds += long.Parse(part.Groups[1].Value) * part.Groups[2].Value switch { "w" => 604800, "d" => 86400, "h" => 3600, _ => 60 };
                return DateTimeOffset.UtcNow.AddSeconds(m.Groups[1].Value == "-" ? -seconds : seconds);
            }
            string[] formats = { "yyyy-MM-dd HH:mm", "yyyy/MM/dd HH:mm", "yyyy-MM-dd", "yyyy/MM/dd" };
            if (!DateTime.TryParseExact(text.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
                throw Error($"Date value '{text}' for field '{field}' is invalid. Valid formats include: 'yyyy/MM/dd HH:mm', 'yyyy-MM-dd HH:mm', 'yyyy/MM/dd', 'yyyy-MM-dd', or a period format e.g. '-5d', '4w 2d'.");
            return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone), TimeSpan.Zero);
        }

        static DateTimeOffset? DateOf(string key, Issue i) => key switch
        {
            "updated" => i.Updated,
            "created" => i.Created,
            _ => JiraState.Str(i.Fields, key is "resolved" ? "resolutiondate" : key) is string v
                 && DateTimeOffset.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var d) ? d : null
        };

        // The values an issue holds for a JQL field name, as strings.
        Func<Issue, IEnumerable<string>> Field(string field)
        {
            var key = field.ToLowerInvariant();
            switch (key)
            {
                case "project": return i => new[] { i.ProjectKey, s.ProjectByKey(i.ProjectKey)?.Name, s.ProjectByKey(i.ProjectKey)?.Id };
                case "key": case "issuekey": case "id": return i => new[] { i.Key, i.Id };
                case "issuetype": case "type": return i => Strings(i.Fields["issuetype"]);
                case "parent": return i => new[] { JiraState.Str(i.Fields["parent"], "key") };
                case "sprint": return i => i.Sprints.SelectMany(id => new[] { id.ToString(), s.Sprints.FirstOrDefault(x => x.Id == id)?.Name });
                case "text": return i => new[] { JiraState.Str(i.Fields, "summary"), JiraState.Str(i.Fields, "description") };
                case "resolved": return i => new[] { JiraState.Str(i.Fields, "resolutiondate") };
            }
            if (DateFields.Contains(key))
                return i => DateOf(key, i) is DateTimeOffset d ? new[] { d.ToString("O") } : Array.Empty<string>();
            var cf = System.Text.RegularExpressions.Regex.Match(key, @"^cf\[(\d+)\]$");
            var def = cf.Success ? s.FieldById("customfield_" + cf.Groups[1].Value)
                : s.FieldById(field) ?? s.FieldDefs.FirstOrDefault(f => f.Custom && f.Name.Equals(field, StringComparison.OrdinalIgnoreCase));
            if (def == null)
                throw Error($"Field '{field}' does not exist or you do not have permission to view it.");
            if ((JiraState.Str(def.Schema, "custom") ?? "").EndsWith("gh-sprint"))
                return Field("sprint");
            return i => Strings(i.Fields[def.Id]);
        }

        static IEnumerable<string> Strings(JsonNode v) => v switch
        {
            null => Array.Empty<string>(),
            JsonArray a => a.SelectMany(Strings),
            JsonObject o => new[] { "name", "value", "key", "id", "accountId", "displayName" }.Select(n => JiraState.Str(o, n)).Where(x => x != null)
                .Concat(o["child"] != null ? Strings(o["child"]) : Array.Empty<string>()),
            _ => new[] { v.ToString() }
        };

        int Compare(string field, Issue a, Issue b)
        {
            var key = field.ToLowerInvariant();
            if (DateFields.Contains(key))
                return Nullable.Compare(DateOf(key, a), DateOf(key, b));
            if (key is "key" or "issuekey" or "id")
            {
                var c = string.CompareOrdinal(a.ProjectKey, b.ProjectKey);
                return c != 0 ? c : int.Parse(a.Key.Split('-')[1]).CompareTo(int.Parse(b.Key.Split('-')[1]));
            }
            var values = Field(field);
            // Fields other than dates and keys sort by their first value as text, compared
            // case-insensitively. Jira sorts fields such as priority and status by their
            // configured order instead.
            return string.Compare(values(a).FirstOrDefault(), values(b).FirstOrDefault(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
