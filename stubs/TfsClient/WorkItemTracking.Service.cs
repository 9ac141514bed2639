// Stands in for the TFS client library: the part of the work item object model that the real library sends to the
// server's SOAP services. Here it goes to the same server's REST routes (projects, work item types and fields,
// classification nodes, relation types, work items, revisions, WIQL, attachments).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    internal class WitService
    {
        private static readonly HashSet<string> ReadOnlyFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System.Id", "System.Rev", "System.TeamProject", "System.WorkItemType", "System.ChangedDate", "System.CreatedDate",
            "System.CreatedBy", "System.ChangedBy", "System.RevisedDate", "System.AuthorizedDate", "System.AuthorizedAs", "System.Watermark",
            "System.NodeName", "System.AreaId", "System.IterationId", "System.PersonId", "System.BoardColumn", "System.BoardColumnDone", "System.BoardLane"
        };

        private readonly RestTransport rest;

        internal WitService(RestTransport rest)
        {
            this.rest = rest;
        }

        private JToken Send(HttpMethod method, string path, object body = null, string contentType = "application/json")
        {
            return rest.SendAsync(method, path, body, CancellationToken.None, contentType).GetAwaiter().GetResult();
        }

        private JToken Get(string path, bool allowNotFound = false)
        {
            return rest.SendAsync(HttpMethod.Get, path, (HttpContent)null, CancellationToken.None, allowNotFound).GetAwaiter().GetResult();
        }

        private static IEnumerable<JToken> Values(JToken json)
        {
            return (json?["value"] as JArray) ?? new JArray();
        }

        internal IEnumerable<Project> ReadProjects(WorkItemStore store)
        {
            // Project ids in this stub are positions in the server's project list, counted from 1
            // in the order returned, not the ids the client library reads from the server.
            var index = 0;
            return Values(Get("_apis/projects")).Select(p =>
            {
                var guid = Guid.Parse((string)p["id"]);
                return new Project(store, ++index, guid, (string)p["name"], new Uri("vstfs:///Classification/TeamProject/" + guid));
            }).ToList();
        }

        internal IEnumerable<WorkItemType> ReadWorkItemTypes(Project project)
        {
            var projectPath = project.Guid.ToString();
            var fields = Values(Get($"{projectPath}/_apis/wit/fields"))
                .GroupBy(f => (string)f["referenceName"], StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            return Values(Get($"{projectPath}/_apis/wit/workItemTypes")).Select(t =>
            {
                var typeName = (string)t["name"];
                var instances = Values(Get($"{projectPath}/_apis/wit/workItemTypes/{RestTransport.Escape(typeName)}/fields?$expand=allowedValues"));
                return new WorkItemType(project, typeName, instances.Select(i =>
                {
                    var referenceName = (string)i["referenceName"];
                    fields.TryGetValue(referenceName, out var field);
                    var fieldType = ToFieldType((string)field?["type"]);
                    var definition = new FieldDefinition(referenceName, (string)i["name"], fieldType, (bool?)field?["isIdentity"] ?? false,
                        ((i["allowedValues"] as JArray) ?? new JArray()).Select(v => v.ToString()), null);
                    return new FieldDefinition(referenceName, definition.Name, fieldType, definition.IsIdentity, definition.AllowedValues,
                        WorkItem.Convert(definition, i["defaultValue"]));
                }).ToList());
            }).ToList();
        }

        private static FieldType ToFieldType(string restType)
        {
            switch ((restType ?? "string").ToLowerInvariant())
            {
                case "integer":
                case "picklistinteger":
                    return FieldType.Integer;
                case "double":
                case "picklistdouble":
                    return FieldType.Double;
                case "datetime":
                    return FieldType.DateTime;
                case "boolean":
                    return FieldType.Boolean;
                case "plaintext":
                    return FieldType.PlainText;
                case "html":
                    return FieldType.Html;
                case "treepath":
                    return FieldType.TreePath;
                case "history":
                    return FieldType.History;
                case "guid":
                    return FieldType.Guid;
                default:
                    return FieldType.String;
            }
        }

        /// <summary>The top level area or iteration nodes; paths drop the structure segment (\Proj\Iteration\S1 becomes Proj\S1).</summary>
        internal NodeCollection ReadRootNodes(Project project, string group)
        {
            var root = Get($"{project.Guid}/_apis/wit/classificationNodes/{group}?$depth=100");
            return new NodeCollection(((root["children"] as JArray) ?? new JArray()).Select(ToNode));
        }

        private static Node ToNode(JToken json)
        {
            var segments = ((string)json["path"] ?? "").Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (segments.Count > 1)
            {
                segments.RemoveAt(1);
            }

            return new Node((string)json["name"], string.Join("\\", segments), ((json["children"] as JArray) ?? new JArray()).Select(ToNode));
        }

        /// <summary>Work item link types, one per reference name, folded from the forward and reverse relation types.</summary>
        internal IEnumerable<WorkItemLinkType> ReadLinkTypes()
        {
            var relationTypes = Values(Get("_apis/wit/workItemRelationTypes"))
                .Where(r => string.Equals((string)r["attributes"]?["usage"], "workItemLink", StringComparison.OrdinalIgnoreCase))
                .ToList();
            return relationTypes
                .GroupBy(r => BaseName((string)r["referenceName"]))
                .Select(g =>
                {
                    var attributes = g.First()["attributes"];
                    var directional = (bool?)attributes["directional"] ?? false;
                    var forward = g.FirstOrDefault(r => !directional || ((bool?)r["attributes"]["isForward"] ?? false)) ?? g.First();
                    var reverse = g.FirstOrDefault(r => directional && !((bool?)r["attributes"]["isForward"] ?? false)) ?? forward;
                    if (!Enum.TryParse((string)attributes["topology"] ?? "network", true, out WorkItemLinkType.Topology topology))
                    {
                        topology = WorkItemLinkType.Topology.Network;
                    }

                    return new WorkItemLinkType(g.Key, (string)forward["name"], (string)reverse["name"], topology, (bool?)attributes["enabled"] ?? true,
                        directional, (bool?)attributes["acyclic"] ?? false);
                })
                .ToList();
        }

        private static string BaseName(string referenceName)
        {
            foreach (var suffix in new[] { "-Forward", "-Reverse" })
            {
                if (referenceName.EndsWith(suffix, StringComparison.Ordinal))
                {
                    return referenceName.Substring(0, referenceName.Length - suffix.Length);
                }
            }

            return referenceName;
        }

        internal JToken ReadWorkItem(int id)
        {
            return Get($"_apis/wit/workItems/{id}?$expand=relations", true);
        }

        internal IEnumerable<Revision> ReadRevisions(WorkItem workItem)
        {
            if (workItem.Id == 0)
            {
                return Enumerable.Empty<Revision>();
            }

            return Values(Get($"_apis/wit/workItems/{workItem.Id}/revisions")).Select((r, index) =>
            {
                var values = (JObject)r["fields"] ?? new JObject();
                return new Revision(workItem, index, workItem.Type.FieldDefinitions.Select(d => new Field(workItem, d, WorkItem.Convert(d, values[d.ReferenceName]))));
            }).ToList();
        }

        internal void DestroyWorkItem(int id)
        {
            Send(HttpMethod.Delete, $"_apis/wit/workItems/{id}?destroy=true");
        }

        /// <summary>Ids matching the WIQL, in the query's order.</summary>
        internal List<int> Query(string wiql)
        {
            var json = Send(HttpMethod.Post, "_apis/wit/wiql?timePrecision=true", new { query = wiql });
            return ((json["workItems"] as JArray) ?? new JArray()).Select(w => (int)w["id"]).ToList();
        }

        internal long ReadMaxAttachmentSize()
        {
            return (long)Get("_apis/wit/attachmentSettings")["maxAttachmentSize"];
        }

        /// <summary>A REST relation as an object model link; attachments and unknown relation kinds give null.</summary>
        internal Link ToLink(WorkItemStore store, JToken relation, int index)
        {
            var rel = (string)relation["rel"];
            var url = (string)relation["url"];
            Link link = null;
            if (rel == "Hyperlink")
            {
                link = new Hyperlink(url) { Comment = (string)relation["attributes"]?["comment"] };
            }
            else if (rel == "ArtifactLink")
            {
                link = new ExternalLink(url, (string)relation["attributes"]?["name"]);
            }
            else if (rel != "AttachedFile")
            {
                var end = store.WorkItemLinkTypes.SelectMany(t => new[] { t.ForwardEnd, t.ReverseEnd })
                    .FirstOrDefault(e => string.Equals(e.ImmutableName, rel, StringComparison.OrdinalIgnoreCase));
                if (end != null && int.TryParse(url.TrimEnd('/').Split('/').Last(), out var relatedId))
                {
                    link = new RelatedLink(end, relatedId);
                }
            }

            if (link != null)
            {
                link.RelationIndex = index;
            }

            return link;
        }

        /// <summary>Creates or updates the work item from its changes and returns the saved state.</summary>
        internal JToken Save(WorkItem workItem, SaveFlags saveFlags)
        {
            var operations = new List<object>();
            var isNew = workItem.Id == 0;
            if (!isNew && (saveFlags & SaveFlags.MergeAll) == 0)
            {
                operations.Add(new { op = "test", path = "/rev", value = workItem.Revision });
            }

            var fields = isNew ? workItem.Fields.Where(f => f.Value != null && !(f.Value is string s && s.Length == 0)) : workItem.ChangedFields;
            foreach (var field in fields.Where(f => !ReadOnlyFields.Contains(f.ReferenceName)).ToList())
            {
                operations.Add(new { op = "add", path = "/fields/" + field.ReferenceName, value = ToJsonValue(field.Value) });
            }

            foreach (var removed in workItem.Links.Removed.OrderByDescending(l => l.RelationIndex).ToList())
            {
                operations.Add(new { op = "remove", path = "/relations/" + removed.RelationIndex });
            }

            foreach (var added in workItem.Links.Added.ToList())
            {
                var relation = ToRelation(workItem, added);
                if (relation != null)
                {
                    operations.Add(new { op = "add", path = "/relations/-", value = relation });
                }
            }

            foreach (var attachment in workItem.Attachments.Added.ToList())
            {
                var url = Upload(workItem, attachment);
                operations.Add(new
                {
                    op = "add", path = "/relations/-",
                    value = new { rel = "AttachedFile", url, attributes = new { comment = attachment.Comment ?? string.Empty } }
                });
            }

            if (isNew)
            {
                return Send(HttpMethod.Post, $"{workItem.Project.Guid}/_apis/wit/workItems/${RestTransport.Escape(workItem.Type.Name)}?$expand=relations",
                    operations, "application/json-patch+json");
            }

            if ((saveFlags & SaveFlags.MergeAll) != 0)
            {
                ThrowOnConflict(workItem);
            }

            if (operations.Count(o => !IsTest(o)) == 0)
            {
                return ReadWorkItem(workItem.Id);
            }

            try
            {
                return Send(new HttpMethod("PATCH"), $"_apis/wit/workItems/{workItem.Id}?$expand=relations", operations, "application/json-patch+json");
            }
            catch (VssServiceException e) when (e.StatusCode == HttpStatusCode.Conflict || e.StatusCode == HttpStatusCode.PreconditionFailed)
            {
                throw new ItemAlreadyUpdatedOnServerException($"TF237079: The work item {workItem.Id} was changed by someone else since it was read. {e.Message}");
            }
        }

        private static bool IsTest(object operation)
        {
            return (string)JObject.FromObject(operation)["op"] == "test";
        }

        /// <summary>Merge rule: conflict when the server changed a field since it was read that this save changes too.</summary>
        private void ThrowOnConflict(WorkItem workItem)
        {
            var current = ReadWorkItem(workItem.Id) ?? throw new DeniedOrNotExistException($"TF26198: The work item does not exist ({workItem.Id}).");
            if ((int)current["rev"] == workItem.Revision)
            {
                return;
            }

            var values = (JObject)current["fields"] ?? new JObject();
            foreach (var field in workItem.ChangedFields.Where(f => f.ReferenceName != "System.History"))
            {
                var serverValue = WorkItem.Convert(field.FieldDefinition, values[field.ReferenceName]);
                if (!Equals(Normalize(serverValue), Normalize(field.OriginalValue)) && !Equals(Normalize(serverValue), Normalize(field.Value)))
                {
                    throw new ItemAlreadyUpdatedOnServerException(
                        $"TF237079: The field {field.ReferenceName} of work item {workItem.Id} was changed by someone else since it was read.");
                }
            }
        }

        private static object Normalize(object value) => value is string s && s.Length == 0 ? null : value;

        private object ToRelation(WorkItem workItem, Link link)
        {
            switch (link)
            {
                case Hyperlink hyperlink:
                    return new { rel = "Hyperlink", url = hyperlink.Location, attributes = new { comment = hyperlink.Comment ?? string.Empty } };
                case RelatedLink related when related.LinkTypeEnd != null:
                    return new { rel = related.LinkTypeEnd.ImmutableName, url = new Uri(rest.BaseUrl, $"_apis/wit/workItems/{related.RelatedWorkItemId}").AbsoluteUri };
                case ExternalLink external:
                    return new { rel = "ArtifactLink", url = external.LinkedArtifactUri, attributes = new { name = external.ArtifactLinkTypeName } };
                default:
                    return null;
            }
        }

        private string Upload(WorkItem workItem, Attachment attachment)
        {
            using (var stream = File.OpenRead(attachment.LocalPath))
            {
                var content = new StreamContent(stream);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                var json = rest.SendAsync(HttpMethod.Post, $"{workItem.Project.Guid}/_apis/wit/attachments?fileName={RestTransport.Escape(attachment.Name)}",
                    content, CancellationToken.None).GetAwaiter().GetResult();
                return (string)json["url"];
            }
        }

        private static object ToJsonValue(object value)
        {
            switch (value)
            {
                case null:
                    return string.Empty;
                case DateTime date:
                    return date.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }
    }
}
