// Stands in for a TFS / Azure DevOps server: a WIQL subset - SELECT ... FROM WorkItems [WHERE cond] [ORDER BY ...],
// conditions joined by AND / OR with parentheses, operators = <> > >= < <= IN (...) CONTAINS.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace TfsServer
{
    /// <summary>
    /// Only a subset of WIQL is parsed here; the real language also has operators such as UNDER,
    /// EVER and IN GROUP, the CONTAINS WORDS form and queries over work item links, none of which
    /// this stub accepts.
    /// </summary>
    internal class Wiql
    {
        private readonly List<string> tokens;
        private int position;

        private Wiql(string text)
        {
            tokens = Tokenize(text);
        }

        /// <summary>Ids of the work items matching the query, in its order (by id when it names none).</summary>
        public static List<int> Run(string text, IEnumerable<WorkItem> items, int? top)
        {
            var parser = new Wiql(text);
            parser.Expect("SELECT");
            // The column list is skipped unread, so unknown field names pass, while the real
            // server rejects a query that names a field that does not exist; names in WHERE and
            // ORDER BY are not checked either and simply behave as a field the item lacks.
            while (!parser.Is("FROM"))
            {
                parser.Next();
            }

            parser.Expect("FROM");
            var source = parser.Next();
            if (!string.Equals(source, "WorkItems", StringComparison.OrdinalIgnoreCase))
            {
                // Only WorkItems is accepted as a source, whereas the real server also answers
                // queries FROM WorkItemLinks.
                throw new ApiError(400, $"TF51005: The query references a source that does not exist: {source}.");
            }

            Func<WorkItem, bool> filter = _ => true;
            if (parser.Is("WHERE"))
            {
                parser.Next();
                filter = parser.ParseOr();
            }

            var order = new List<(string field, bool descending)>();
            if (parser.Is("ORDER"))
            {
                parser.Next();
                parser.Expect("BY");
                do
                {
                    if (parser.Is(","))
                    {
                        parser.Next();
                    }

                    var field = parser.FieldName();
                    var descending = false;
                    if (parser.Is("ASC") || parser.Is("DESC"))
                    {
                        descending = parser.Next().Equals("DESC", StringComparison.OrdinalIgnoreCase);
                    }

                    order.Add((field, descending));
                } while (parser.Is(","));
            }

            if (parser.position < parser.tokens.Count)
            {
                throw new ApiError(400, $"TF51006: The query statement is not valid near '{parser.tokens[parser.position]}'.");
            }

            IEnumerable<WorkItem> result = items.Where(filter).OrderBy(i => i.Id);
            IOrderedEnumerable<WorkItem> ordered = null;
            foreach (var (field, descending) in order)
            {
                Func<WorkItem, object> key = i => SortKey(i, field);
                ordered = ordered == null
                    ? (descending ? result.OrderByDescending(key, Comparer.Instance) : result.OrderBy(key, Comparer.Instance))
                    : (descending ? ordered.ThenByDescending(key, Comparer.Instance) : ordered.ThenBy(key, Comparer.Instance));
            }

            result = ordered ?? result;
            return (top == null ? result : result.Take(top.Value)).Select(i => i.Id).ToList();
        }

        private Func<WorkItem, bool> ParseOr()
        {
            var left = ParseAnd();
            while (Is("OR"))
            {
                Next();
                var l = left;
                var r = ParseAnd();
                left = i => l(i) || r(i);
            }

            return left;
        }

        private Func<WorkItem, bool> ParseAnd()
        {
            var left = ParseTerm();
            while (Is("AND"))
            {
                Next();
                var l = left;
                var r = ParseTerm();
                left = i => l(i) && r(i);
            }

            return left;
        }

        private Func<WorkItem, bool> ParseTerm()
        {
            if (Is("("))
            {
                Next();
                var inner = ParseOr();
                Expect(")");
                return inner;
            }

            if (Is("NOT"))
            {
                Next();
                var inner = ParseTerm();
                return i => !inner(i);
            }

            var field = FieldName();
            var op = Next().ToUpperInvariant();
            if (op == "NOT" && Is("IN"))
            {
                Next();
                var values = ValueList();
                return i => !values.Any(v => Compare(i, field, v) == 0);
            }

            if (op == "IN")
            {
                var values = ValueList();
                return i => values.Any(v => Compare(i, field, v) == 0);
            }

            var value = Value();
            switch (op)
            {
                case "=":
                    return i => Compare(i, field, value) == 0;
                case "<>":
                    return i => Compare(i, field, value) != 0;
                case ">":
                    return i => Compare(i, field, value) > 0;
                case ">=":
                    return i => Compare(i, field, value) >= 0;
                case "<":
                    return i => Compare(i, field, value) < 0;
                case "<=":
                    return i => Compare(i, field, value) <= 0;
                case "CONTAINS":
                    return i => Text(i, field)?.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    throw new ApiError(400, $"TF51006: The operator {op} is not supported.");
            }
        }

        private List<string> ValueList()
        {
            Expect("(");
            var values = new List<string>();
            while (!Is(")"))
            {
                values.Add(Value());
                if (Is(","))
                {
                    Next();
                }
            }

            Expect(")");
            return values;
        }

        private string Value()
        {
            var token = Next();
            if (token.StartsWith("'", StringComparison.Ordinal))
            {
                return token.Substring(1, token.Length - 2).Replace("''", "'");
            }

            if (token.StartsWith("@", StringComparison.Ordinal))
            {
                // Every macro is refused here, whereas real WIQL evaluates macros such as @Me,
                // @Today and @project.
                throw new ApiError(400, $"TF51011: The macro {token} is not supported.");
            }

            return token;
        }

        private string FieldName()
        {
            var token = Next();
            return token.StartsWith("[", StringComparison.Ordinal) ? token.Substring(1, token.Length - 2) : token;
        }

        private static string Text(WorkItem item, string field)
        {
            if (!item.Fields.TryGetValue(field, out var value) || value == null)
            {
                return null;
            }

            return value is JsonObject identity ? $"{identity["displayName"]} <{identity["uniqueName"]}>" : value.ToString();
        }

        private static object SortKey(WorkItem item, string field)
        {
            if (!item.Fields.TryGetValue(field, out var value) || value == null)
            {
                return null;
            }

            if (value is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            {
                return double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture);
            }

            var text = Text(item, field);
            return Dates.TryParse(text, out var date) && text.Length >= 10 && char.IsDigit(text[0]) ? date : text;
        }

        /// <summary>Field value against a literal: as numbers, dates or (case-insensitive) text; identities match by display or account name.</summary>
        private static int Compare(WorkItem item, string field, string literal)
        {
            if (!item.Fields.TryGetValue(field, out var value) || value == null)
            {
                return string.IsNullOrEmpty(literal) ? 0 : -1;
            }

            if (value is JsonObject identity)
            {
                var names = new[] { (string)identity["displayName"], (string)identity["uniqueName"], $"{identity["displayName"]} <{identity["uniqueName"]}>" };
                return names.Any(n => string.Equals(n, literal, StringComparison.OrdinalIgnoreCase)) ? 0 : string.Compare(names[0], literal, StringComparison.OrdinalIgnoreCase);
            }

            if (value is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
                && double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture).CompareTo(number);
            }

            var text = value.ToString();
            if (text.Length >= 10 && char.IsDigit(text[0]) && Dates.TryParse(text, out var date) && Dates.TryParse(literal, out var other))
            {
                return date.CompareTo(other);
            }

            return string.Compare(text, literal, StringComparison.OrdinalIgnoreCase);
        }

        private bool Is(string token) => position < tokens.Count && string.Equals(tokens[position], token, StringComparison.OrdinalIgnoreCase);

        private string Next()
        {
            if (position >= tokens.Count)
            {
                throw new ApiError(400, "TF51006: The query statement ends unexpectedly.");
            }

            return tokens[position++];
        }

        private void Expect(string token)
        {
            var actual = Next();
            if (!string.Equals(actual, token, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiError(400, $"TF51006: Expecting '{token}' but found '{actual}'.");
            }
        }

        private static List<string> Tokenize(string text)
        {
            var result = new List<string>();
            var i = 0;
            while (i < text.Length)
            {
                var c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '[')
                {
                    var end = text.IndexOf(']', i);
                    result.Add(text.Substring(i, end - i + 1));
                    i = end + 1;
                }
                else if (c == '\'')
                {
                    var sb = new StringBuilder("'");
                    i++;
                    while (i < text.Length)
                    {
                        if (text[i] == '\'' && i + 1 < text.Length && text[i + 1] == '\'')
                        {
                            sb.Append("''");
                            i += 2;
                        }
                        else if (text[i] == '\'')
                        {
                            break;
                        }
                        else
                        {
                            sb.Append(text[i++]);
                        }
                    }

                    result.Add(sb.Append('\'').ToString());
                    i++;
                }
                else if ("(),".IndexOf(c) >= 0)
                {
                    result.Add(c.ToString());
                    i++;
                }
                else if ("<>=".IndexOf(c) >= 0)
                {
                    var j = i;
                    while (j < text.Length && "<>=".IndexOf(text[j]) >= 0)
                    {
                        j++;
                    }

                    result.Add(text.Substring(i, j - i));
                    i = j;
                }
                else
                {
                    var j = i;
                    while (j < text.Length && !char.IsWhiteSpace(text[j]) && "[]'(),<>=".IndexOf(text[j]) < 0)
                    {
                        j++;
                    }

                    result.Add(text.Substring(i, j - i));
                    i = j;
                }
            }

            return result;
        }

        private class Comparer : IComparer<object>
        {
            public static readonly Comparer Instance = new Comparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                {
                    return x == null ? (y == null ? 0 : -1) : 1;
                }

                if (x.GetType() == y.GetType() && x is IComparable comparable)
                {
                    return x is string xs ? string.Compare(xs, (string)y, StringComparison.OrdinalIgnoreCase) : comparable.CompareTo(y);
                }

                return string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
