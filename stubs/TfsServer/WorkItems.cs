// Stands in for a TFS / Azure DevOps server: work item rules - JSON Patch application (fields, relations), value
// validation, revisions, history comments, reciprocal work item links and the JSON the REST routes return.
using System.Text.Json.Nodes;

namespace TfsServer
{
    /// <summary>An HTTP error the route answers with.</summary>
    internal class ApiError : Exception
    {
        public ApiError(int status, string message) : base(message)
        {
            Status = status;
        }

        public int Status { get; }
    }

    internal class WorkItems
    {
        private static readonly HashSet<string> SystemFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System.Id", "System.Rev", "System.TeamProject", "System.WorkItemType", "System.CreatedDate", "System.CreatedBy",
            "System.ChangedDate", "System.ChangedBy"
        };

        private readonly ServerState state;
        private readonly Collection collection;
        private readonly string collectionUrl;

        public WorkItems(ServerState state, Collection collection, string collectionUrl)
        {
            this.state = state;
            this.collection = collection;
            this.collectionUrl = collectionUrl.TrimEnd('/');
        }

        public WorkItem Get(int id) =>
            collection.WorkItems.TryGetValue(id, out var item)
                ? item
                : throw new ApiError(404, $"TF401232: Work item {id} does not exist, or you do not have permissions to read it.");

        public WorkItem Create(Project project, string typeName, JsonArray operations, User user, int? id = null)
        {
            var type = state.Type(typeName) ?? throw new ApiError(404, $"TF401325: The work item type {typeName} does not exist.");
            if (id != null && collection.WorkItems.ContainsKey(id.Value))
            {
                throw new ApiError(400, $"Work item {id} already exists.");
            }

            var item = new WorkItem { Project = project, Type = type };
            foreach (var field in type.Fields.Where(f => f.DefaultValue != null))
            {
                item.Fields[field.Definition.ReferenceName] = Normalize(item, field, field.DefaultValue);
            }

            if (type.Field("System.AreaPath") != null)
            {
                item.Fields["System.AreaPath"] = project.Name;
            }

            if (type.Field("System.IterationPath") != null)
            {
                item.Fields["System.IterationPath"] = project.Name;
            }

            var state0 = type.Field("System.State");
            if (state0 != null && !item.Fields.ContainsKey("System.State") && state0.AllowedValues.Count > 0)
            {
                // The first allowed value becomes the initial state, whereas a real process takes
                // the initial state from its workflow's transition out of no state.
                item.Fields["System.State"] = state0.AllowedValues[0];
            }

            var stamp = state.Stamp();
            var changes = Apply(item, operations, true);
            item.Id = id ?? collection.LastId + 1;
            collection.LastId = Math.Max(collection.LastId, item.Id);
            changes.Fields["System.CreatedDate"] = Dates.Format(stamp);
            changes.Fields["System.CreatedBy"] = user.IdentityRef();
            Commit(item, changes, user, stamp);
            collection.WorkItems[item.Id] = item;
            Reciprocate(item, new List<Relation>(), user);
            return item;
        }

        public WorkItem Update(WorkItem item, JsonArray operations, User user)
        {
            var before = item.Relations.Select(r => r.Clone()).ToList();
            var changes = Apply(item, operations, false);
            if (!changes.Changed(item))
            {
                return item;
            }

            Commit(item, changes, user, state.Stamp());
            Reciprocate(item, before, user);
            return item;
        }

        /// <summary>Removes the work item and the links other work items hold to it.</summary>
        public void Delete(int id)
        {
            var item = Get(id);
            collection.WorkItems.Remove(id);
            foreach (var other in collection.WorkItems.Values)
            {
                other.Relations.RemoveAll(r => r.TargetId == item.Id);
            }
        }

        private class Changes
        {
            public Dictionary<string, JsonNode> Fields;
            public List<Relation> Relations;
            public string History;

            public bool Changed(WorkItem item) =>
                History != null
                || Fields.Count != item.Fields.Count
                || Fields.Any(f => !item.Fields.TryGetValue(f.Key, out var old) || !JsonNode.DeepEquals(old, f.Value))
                || Relations.Count != item.Relations.Count
                || Relations.Where((r, i) => !Same(r, item.Relations[i])).Any();
        }

        private static bool Same(Relation a, Relation b) =>
            string.Equals(a.Rel, b.Rel, StringComparison.OrdinalIgnoreCase) && a.TargetId == b.TargetId && a.AttachmentId == b.AttachmentId
            && a.Url == b.Url && JsonNode.DeepEquals(a.Attributes, b.Attributes);

        /// <summary>Applies the operations to a copy; throws ApiError and changes nothing when one is invalid.</summary>
        private Changes Apply(WorkItem item, JsonArray operations, bool isNew)
        {
            var changes = new Changes
            {
                Fields = item.Fields.ToDictionary(f => f.Key, f => f.Value?.DeepClone(), StringComparer.OrdinalIgnoreCase),
                Relations = item.Relations.Select(r => r.Clone()).ToList()
            };
            foreach (var operation in operations ?? new JsonArray())
            {
                var op = ((string)operation?["op"] ?? "").ToLowerInvariant();
                var path = (string)operation?["path"] ?? "";
                var value = operation?["value"];
                if (path == "/rev")
                {
                    if (op == "test" && (int?)value != item.Rev)
                    {
                        throw new ApiError(409, $"TF26071: This work item has been changed by someone else since you opened it (expected revision {value}, current {item.Rev}).");
                    }

                    continue;
                }

                if (path.StartsWith("/fields/", StringComparison.Ordinal))
                {
                    ApplyField(item, changes, op, path.Substring("/fields/".Length), value, isNew);
                }
                else if (path == "/relations/-" && op == "add")
                {
                    changes.Relations.Add(ParseRelation(value));
                }
                else if (path.StartsWith("/relations/", StringComparison.Ordinal) && int.TryParse(path.Substring("/relations/".Length), out var index))
                {
                    if (index < 0 || index >= changes.Relations.Count)
                    {
                        throw new ApiError(400, $"Relation index {index} is out of range.");
                    }

                    if (op == "remove")
                    {
                        changes.Relations.RemoveAt(index);
                    }
                    else if (op == "replace" || op == "add")
                    {
                        changes.Relations[index] = ParseRelation(value);
                    }
                    else
                    {
                        throw new ApiError(400, $"Operation {op} is not supported on {path}.");
                    }
                }
                else
                {
                    throw new ApiError(400, $"The path {path} is not supported (operation {op}).");
                }
            }

            foreach (var required in item.Type.Fields.Where(f => f.Required))
            {
                if (!changes.Fields.TryGetValue(required.Definition.ReferenceName, out var v) || v == null || v.ToString().Length == 0)
                {
                    throw new ApiError(400, $"TF401320: Rule Error for field {required.Definition.Name}. Error code: Required, InvalidEmpty.");
                }
            }

            ValidateRelations(item, changes.Relations);
            return changes;
        }

        private void ApplyField(WorkItem item, Changes changes, string op, string name, JsonNode value, bool isNew)
        {
            var field = item.Type.Field(name) ?? throw new ApiError(400, $"TF51535: Cannot find field {name}.");
            var reference = field.Definition.ReferenceName;
            if (reference.Equals("System.History", StringComparison.OrdinalIgnoreCase))
            {
                if (op == "add" || op == "replace")
                {
                    changes.History = value?.ToString() ?? string.Empty;
                }

                return;
            }

            if (op == "test")
            {
                changes.Fields.TryGetValue(reference, out var current);
                if (!JsonNode.DeepEquals(current, Normalize(item, field, value)))
                {
                    throw new ApiError(409, $"TF26071: The value of field {reference} is not the expected one.");
                }

                return;
            }

            var normalized = op == "remove" ? null : op == "add" || op == "replace" ? Normalize(item, field, value) : throw new ApiError(400, $"Operation {op} is not supported.");
            if (SystemFields.Contains(reference) || field.Definition.ReadOnly)
            {
                var currentValue = reference.Equals("System.TeamProject", StringComparison.OrdinalIgnoreCase) ? item.Project.Name
                    : reference.Equals("System.WorkItemType", StringComparison.OrdinalIgnoreCase) ? item.Type.Name
                    : changes.Fields.TryGetValue(reference, out var c) ? c?.ToString() : null;
                if (!string.Equals(normalized?.ToString(), currentValue, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ApiError(400, $"TF401320: Rule Error for field {field.Definition.Name}. Error code: ReadOnly.");
                }

                return;
            }

            if (normalized == null)
            {
                changes.Fields.Remove(reference);
            }
            else
            {
                changes.Fields[reference] = normalized;
            }
        }

        /// <summary>The value in the field's stored form; ApiError for a value of the wrong kind or outside the allowed values.</summary>
        private JsonNode Normalize(WorkItem item, TypeField field, JsonNode value)
        {
            var definition = field.Definition;
            if (value == null)
            {
                return null;
            }

            if (definition.IsIdentity)
            {
                var text = value is JsonObject identity ? (string)identity["uniqueName"] ?? (string)identity["displayName"] : value.ToString();
                if (string.IsNullOrEmpty(text))
                {
                    return null;
                }

                var user = state.FindUser(text) ?? throw new ApiError(400, $"TF401320: Rule Error for field {definition.Name}. Error code: HasValues, UnknownIdentity ({text}).");
                return user.IdentityRef();
            }

            var raw = value is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : value.ToJsonString().Trim('"');
            if (raw.Length == 0)
            {
                return null;
            }

            JsonNode result;
            switch (definition.Type.ToLowerInvariant())
            {
                case "integer":
                case "picklistinteger":
                    // Integer fields are parsed as 64-bit values here, while TFS and Azure DevOps
                    // integer fields are 32-bit, so this stub accepts larger numbers that a real
                    // server would reject.
                    result = long.TryParse(raw, out var l) ? JsonValue.Create(l) : throw Invalid(definition, raw);
                    break;
                case "double":
                case "picklistdouble":
                    result = double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)
                        ? JsonValue.Create(d)
                        : throw Invalid(definition, raw);
                    break;
                case "boolean":
                    result = bool.TryParse(raw, out var b) ? JsonValue.Create(b) : throw Invalid(definition, raw);
                    break;
                case "datetime":
                    result = Dates.TryParse(raw, out var date) ? JsonValue.Create(Dates.Format(date)) : throw Invalid(definition, raw);
                    break;
                case "treepath":
                    var tree = definition.ReferenceName.Equals("System.IterationPath", StringComparison.OrdinalIgnoreCase) ? item.Project.Iterations : item.Project.Areas;
                    var path = tree.Paths().FirstOrDefault(p => string.Equals(p, raw.Trim('\\'), StringComparison.OrdinalIgnoreCase))
                               ?? throw new ApiError(400, $"TF401347: Invalid tree name given for work item, field '{definition.Name}': {raw}.");
                    result = JsonValue.Create(path);
                    break;
                default:
                    result = JsonValue.Create(raw);
                    break;
            }

            if (field.AllowedValues.Count > 0)
            {
                var allowed = field.AllowedValues.FirstOrDefault(a => string.Equals(a, result.ToString(), StringComparison.OrdinalIgnoreCase))
                              ?? throw new ApiError(400, $"TF401320: Rule Error for field {definition.Name}. Error code: AllowedValues, InvalidListValue ({raw}).");
                if (result.GetValueKind() == System.Text.Json.JsonValueKind.String)
                {
                    result = JsonValue.Create(allowed);
                }
            }

            return result;
        }

        private static ApiError Invalid(FieldDef definition, string raw) =>
            new ApiError(400, $"TF401326: Invalid field status 'InvalidType' for field '{definition.ReferenceName}' ({raw}).");

        private Relation ParseRelation(JsonNode value)
        {
            var rel = (string)value?["rel"] ?? throw new ApiError(400, "A relation needs 'rel'.");
            var url = (string)value["url"] ?? throw new ApiError(400, "A relation needs 'url'.");
            var attributes = (value["attributes"] as JsonObject)?.DeepClone().AsObject() ?? new JsonObject();
            var relation = new Relation { Attributes = attributes };
            if (rel.Equals("Hyperlink", StringComparison.OrdinalIgnoreCase) || rel.Equals("ArtifactLink", StringComparison.OrdinalIgnoreCase))
            {
                relation.Rel = rel.Equals("Hyperlink", StringComparison.OrdinalIgnoreCase) ? "Hyperlink" : "ArtifactLink";
                relation.Url = url;
                if (relation.Rel == "ArtifactLink" && state.ArtifactLinkTypes.All(t => !string.Equals((string)t["linkType"], (string)attributes["name"], StringComparison.OrdinalIgnoreCase)))
                {
                    throw new ApiError(400, $"The artifact link type '{attributes["name"]}' is not known.");
                }

                return relation;
            }

            if (rel.Equals("AttachedFile", StringComparison.OrdinalIgnoreCase))
            {
                var marker = "/_apis/wit/attachments/";
                var at = url.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                var idText = at < 0 ? "" : url.Substring(at + marker.Length).Split('?', '/')[0];
                if (!Guid.TryParse(idText, out var attachmentId) || !collection.Attachments.ContainsKey(attachmentId))
                {
                    throw new ApiError(400, $"TF401089: The attachment {url} was not found.");
                }

                relation.Rel = "AttachedFile";
                relation.AttachmentId = attachmentId;
                return relation;
            }

            var type = state.RelationTypes.FirstOrDefault(t => string.Equals((string)t["referenceName"], rel, StringComparison.OrdinalIgnoreCase)
                                                               && (string)t["attributes"]?["usage"] == "workItemLink")
                       ?? throw new ApiError(400, $"TF401078: The relation type {rel} is not known.");
            var wiMarker = "/_apis/wit/workItems/";
            var w = url.LastIndexOf(wiMarker, StringComparison.OrdinalIgnoreCase);
            if (w < 0 || !int.TryParse(url.Substring(w + wiMarker.Length).TrimEnd('/'), out var targetId))
            {
                throw new ApiError(400, $"The url {url} does not name a work item.");
            }

            relation.Rel = (string)type["referenceName"];
            relation.TargetId = targetId;
            relation.Attributes.Remove("name");
            return relation;
        }

        private void ValidateRelations(WorkItem item, List<Relation> relations)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var relation in relations)
            {
                var key = relation.Rel + "|" + (relation.TargetId?.ToString() ?? relation.AttachmentId?.ToString() ?? relation.Url);
                if (!seen.Add(key))
                {
                    throw new ApiError(400, $"TF201035: The relation {relation.Rel} to {key.Substring(relation.Rel.Length + 1)} already exists.");
                }

                if (relation.TargetId != null)
                {
                    if (relation.TargetId == item.Id && item.Id != 0)
                    {
                        throw new ApiError(400, "TF201036: A work item cannot be linked to itself.");
                    }

                    if (!collection.WorkItems.ContainsKey(relation.TargetId.Value))
                    {
                        throw new ApiError(400, $"TF401232: Work item {relation.TargetId} does not exist.");
                    }
                }
            }

            var parents = relations.Where(r => r.TargetId != null && IsTreeReverse(r.Rel)).GroupBy(r => r.Rel).FirstOrDefault(g => g.Count() > 1);
            if (parents != null)
            {
                throw new ApiError(400, $"TF201036: A work item can have only one link of type {parents.Key}.");
            }
        }

        private bool IsTreeReverse(string rel)
        {
            var type = RelationType(rel);
            return type != null && (string)type["attributes"]?["topology"] == "tree" && (bool?)type["attributes"]?["isForward"] == false;
        }

        private JsonObject RelationType(string rel) =>
            state.RelationTypes.FirstOrDefault(t => string.Equals((string)t["referenceName"], rel, StringComparison.OrdinalIgnoreCase));

        /// <summary>The end a linked work item holds for this relation (Forward and Reverse swap; undirected types keep it).</summary>
        private string Opposite(string rel)
        {
            if (rel.EndsWith("-Forward", StringComparison.Ordinal))
            {
                return rel.Substring(0, rel.Length - "-Forward".Length) + "-Reverse";
            }

            if (rel.EndsWith("-Reverse", StringComparison.Ordinal))
            {
                return rel.Substring(0, rel.Length - "-Reverse".Length) + "-Forward";
            }

            return rel;
        }

        private void Commit(WorkItem item, Changes changes, User user, DateTime stamp)
        {
            item.Rev++;
            item.Fields = changes.Fields;
            item.Relations = changes.Relations;
            item.Fields["System.Id"] = item.Id;
            item.Fields["System.Rev"] = item.Rev;
            item.Fields["System.TeamProject"] = item.Project.Name;
            item.Fields["System.WorkItemType"] = item.Type.Name;
            item.Fields["System.ChangedDate"] = Dates.Format(stamp);
            item.Fields["System.ChangedBy"] = user.IdentityRef();
            var snapshot = item.Fields.ToDictionary(f => f.Key, f => f.Value?.DeepClone(), StringComparer.OrdinalIgnoreCase);
            if (changes.History != null)
            {
                snapshot["System.History"] = changes.History;
            }

            item.Revisions.Add(new Revision { Rev = item.Rev, Fields = snapshot, ChangedBy = user, ChangedDate = stamp });
        }

        /// <summary>Keeps both ends of work item links: a link added or removed here is added or removed on the other work item.</summary>
        private void Reciprocate(WorkItem item, List<Relation> before, User user)
        {
            var added = item.Relations.Where(r => r.TargetId != null && !before.Any(b => Same(b, r))).ToList();
            var removed = before.Where(r => r.TargetId != null && !item.Relations.Any(a => Same(a, r))).ToList();
            foreach (var group in added.Select(r => (r, add: true)).Concat(removed.Select(r => (r, add: false))).GroupBy(x => x.r.TargetId.Value))
            {
                var other = collection.WorkItems[group.Key];
                var relations = other.Relations.Select(r => r.Clone()).ToList();
                foreach (var (relation, add) in group)
                {
                    var opposite = Opposite(relation.Rel);
                    var existing = relations.FindIndex(r => r.TargetId == item.Id && string.Equals(r.Rel, opposite, StringComparison.OrdinalIgnoreCase));
                    if (add && existing < 0)
                    {
                        relations.Add(new Relation { Rel = (string)RelationType(opposite)?["referenceName"] ?? opposite, TargetId = item.Id });
                    }
                    else if (!add && existing >= 0)
                    {
                        relations.RemoveAt(existing);
                    }
                }

                var changes = new Changes
                {
                    Fields = other.Fields.ToDictionary(f => f.Key, f => f.Value?.DeepClone(), StringComparer.OrdinalIgnoreCase),
                    Relations = relations
                };
                if (changes.Changed(other))
                {
                    Commit(other, changes, user, state.Stamp());
                }
            }
        }

        public string WorkItemUrl(WorkItem item) => $"{collectionUrl}/{item.Project.Id}/_apis/wit/workItems/{item.Id}";

        public string AttachmentUrl(Attachment attachment) => $"{collectionUrl}/{attachment.ProjectId}/_apis/wit/attachments/{attachment.Id}";

        public JsonObject ToJson(WorkItem item, bool withRelations)
        {
            var json = new JsonObject
            {
                ["id"] = item.Id,
                ["rev"] = item.Rev,
                ["fields"] = FieldsJson(item.Fields),
                ["url"] = WorkItemUrl(item)
            };
            if (withRelations && item.Relations.Count > 0)
            {
                json["relations"] = new JsonArray(item.Relations.Select(r => (JsonNode)RelationJson(r)).ToArray());
            }

            return json;
        }

        private static JsonObject FieldsJson(Dictionary<string, JsonNode> fields)
        {
            var json = new JsonObject();
            foreach (var field in fields.Where(f => f.Value != null).OrderBy(f => f.Key, StringComparer.Ordinal))
            {
                json[field.Key] = field.Value.DeepClone();
            }

            return json;
        }

        private JsonObject RelationJson(Relation relation)
        {
            var attributes = relation.Attributes.DeepClone().AsObject();
            string url = relation.Url;
            if (relation.TargetId != null)
            {
                // A relation names its target by the collection's work item URL, without the project.
                url = $"{collectionUrl}/_apis/wit/workItems/{relation.TargetId}";
                attributes["isLocked"] = false;
                attributes["name"] = (string)RelationType(relation.Rel)?["name"];
            }
            else if (relation.AttachmentId != null && collection.Attachments.TryGetValue(relation.AttachmentId.Value, out var attachment))
            {
                url = AttachmentUrl(attachment);
                attributes["resourceCreatedDate"] = Dates.Format(attachment.Created);
                attributes["resourceSize"] = attachment.Content.LongLength;
                attributes["name"] = attachment.FileName;
            }

            return new JsonObject { ["rel"] = relation.Rel, ["url"] = url, ["attributes"] = attributes };
        }

        public JsonObject RevisionJson(WorkItem item, Revision revision) => new JsonObject
        {
            ["id"] = item.Id,
            ["rev"] = revision.Rev,
            ["fields"] = FieldsJson(revision.Fields),
            ["url"] = $"{WorkItemUrl(item)}/revisions/{revision.Rev}"
        };

        /// <summary>History entries, one per revision that saved one; the comment's number is the revision's.</summary>
        public JsonObject CommentsJson(WorkItem item, int fromRevision, int top)
        {
            var all = item.Revisions.Where(r => !string.IsNullOrEmpty(r.History)).ToList();
            var page = all.Where(r => r.Rev >= fromRevision).Take(top).ToList();
            return new JsonObject
            {
                ["totalCount"] = all.Count,
                ["count"] = page.Count,
                ["fromRevisionCount"] = all.Count(r => r.Rev >= fromRevision),
                ["comments"] = new JsonArray(page.Select(r => (JsonNode)new JsonObject
                {
                    ["revision"] = r.Rev,
                    ["text"] = r.History,
                    ["revisedBy"] = r.ChangedBy.IdentityRef(),
                    ["revisedDate"] = Dates.Format(r.ChangedDate),
                    ["url"] = $"{WorkItemUrl(item)}/comments/{r.Rev}"
                }).ToArray())
            };
        }
    }
}
