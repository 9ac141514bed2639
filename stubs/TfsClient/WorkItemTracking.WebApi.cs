// Stands in for the TFS / Azure DevOps client library (Microsoft.TeamFoundation.WorkItemTracking.WebApi and
// .WebApi.Models): the work item tracking REST client and the data it returns.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    /// <summary>Work item tracking REST client; paths are relative to the collection URL.</summary>
    public class WorkItemTrackingHttpClient : VssHttpClientBase
    {
        private const string JsonPatchMediaType = "application/json-patch+json";

        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials) : base(baseUrl, credentials)
        {
        }

        /// <summary>
        /// Here, as in every method of this stub, userState is accepted but never used, unlike the
        /// library, which hands it on with the request.
        /// </summary>
        public async Task<WorkItem> GetWorkItemAsync(int id, IEnumerable<string> fields = null, DateTime? asOf = null, WorkItemExpand? expand = null,
            object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var query = new List<string>();
            if (fields != null)
            {
                query.Add("fields=" + RestTransport.Escape(string.Join(",", fields)));
            }

            if (asOf != null)
            {
                query.Add("asOf=" + RestTransport.Escape(asOf.Value.ToUniversalTime().ToString("o")));
            }

            if (expand != null)
            {
                query.Add("$expand=" + expand.Value.ToString().ToLowerInvariant());
            }

            var json = await Rest.SendAsync(HttpMethod.Get, $"_apis/wit/workItems/{id}" + Query(query), (HttpContent)null, cancellationToken)
                .ConfigureAwait(false);
            return WorkItem.FromJson(json);
        }

        public async Task<List<WorkItem>> GetRevisionsAsync(int id, int? top = null, int? skip = null, WorkItemExpand? expand = null,
            object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var query = new List<string>();
            if (top != null)
            {
                query.Add("$top=" + top);
            }

            if (skip != null)
            {
                query.Add("$skip=" + skip);
            }

            if (expand != null)
            {
                query.Add("$expand=" + expand.Value.ToString().ToLowerInvariant());
            }

            var json = await Rest.SendAsync(HttpMethod.Get, $"_apis/wit/workItems/{id}/revisions" + Query(query), (HttpContent)null, cancellationToken)
                .ConfigureAwait(false);
            return ((json?["value"] as JArray) ?? new JArray()).Select(WorkItem.FromJson).ToList();
        }

        /// <summary>History entries (comments) of a work item, each tied to the revision that added it.</summary>
        public Task<WorkItemComments> GetCommentsAsync(int id, int? fromRevision = null, int? top = null, object userState = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var query = new List<string>();
            if (fromRevision != null)
            {
                query.Add("fromRevision=" + fromRevision);
            }

            if (top != null)
            {
                query.Add("$top=" + top);
            }

            return Rest.GetAsync<WorkItemComments>($"_apis/wit/workItems/{id}/comments" + Query(query), cancellationToken);
        }

        public Task<List<WorkItemTypeFieldInstance>> GetWorkItemTypeFieldsAsync(string project, string type, WorkItemTypeFieldsExpandLevel? expand = null,
            object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Rest.GetListAsync<WorkItemTypeFieldInstance>(
                $"{RestTransport.Escape(project)}/_apis/wit/workItemTypes/{RestTransport.Escape(type)}/fields" + Expand(expand), cancellationToken);
        }

        public Task<WorkItemTypeFieldInstance> GetWorkItemTypeFieldAsync(string project, string type, string field,
            WorkItemTypeFieldsExpandLevel? expand = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Rest.GetAsync<WorkItemTypeFieldInstance>(
                $"{RestTransport.Escape(project)}/_apis/wit/workItemTypes/{RestTransport.Escape(type)}/fields/{RestTransport.Escape(field)}" + Expand(expand),
                cancellationToken);
        }

        public Task<List<WorkItemType>> GetWorkItemTypesAsync(string project, object userState = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Rest.GetListAsync<WorkItemType>($"{RestTransport.Escape(project)}/_apis/wit/workItemTypes", cancellationToken);
        }

        public Task<List<WorkItemRelationType>> GetRelationTypesAsync(object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Rest.GetListAsync<WorkItemRelationType>("_apis/wit/workItemRelationTypes", cancellationToken);
        }

        public Task<List<WorkArtifactLink>> GetWorkArtifactLinkTypesAsync(object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Rest.GetListAsync<WorkArtifactLink>("_apis/wit/artifactLinkTypes", cancellationToken);
        }

        public Task<List<WorkItemField>> GetFieldsAsync(string project, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Rest.GetListAsync<WorkItemField>($"{RestTransport.Escape(project)}/_apis/wit/fields", cancellationToken);
        }

        public Task<WorkItemField> GetFieldAsync(string project, string fieldNameOrRefName, object userState = null,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            return Rest.GetAsync<WorkItemField>($"{RestTransport.Escape(project)}/_apis/wit/fields/{RestTransport.Escape(fieldNameOrRefName)}", cancellationToken);
        }

        public async Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql, string project, bool? timePrecision = null, int? top = null,
            object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var query = new List<string>();
            if (timePrecision != null)
            {
                query.Add("timePrecision=" + timePrecision.Value.ToString().ToLowerInvariant());
            }

            if (top != null)
            {
                query.Add("$top=" + top);
            }

            var json = await Rest.SendAsync(HttpMethod.Post, $"{RestTransport.Escape(project)}/_apis/wit/wiql" + Query(query), wiql, cancellationToken)
                .ConfigureAwait(false);
            return json.ToObject<WorkItemQueryResult>(RestTransport.Serializer);
        }

        public Task<WorkItemClassificationNode> GetClassificationNodeAsync(string project, TreeStructureGroup structureGroup, string path = null,
            int? depth = null, object userState = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var route = $"{RestTransport.Escape(project)}/_apis/wit/classificationNodes/{structureGroup.ToString().ToLowerInvariant()}";
            if (!string.IsNullOrEmpty(path))
            {
                route += "/" + string.Join("/", path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Select(RestTransport.Escape));
            }

            return Rest.GetAsync<WorkItemClassificationNode>(route + (depth == null ? "" : "?$depth=" + depth), cancellationToken);
        }

        /// <summary>
        /// The library's CreateWorkItemAsync also takes validateOnly, bypassRules,
        /// suppressNotifications, expand and userState. This stub accepts none of them and always
        /// sends the patch document as given.
        /// </summary>
        public async Task<WorkItem> CreateWorkItemAsync(JsonPatchDocument document, string project, string type,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            var json = await Rest.SendAsync(HttpMethod.Post, $"{RestTransport.Escape(project)}/_apis/wit/workItems/${RestTransport.Escape(type)}",
                document, cancellationToken, JsonPatchMediaType).ConfigureAwait(false);
            return WorkItem.FromJson(json);
        }

        /// <summary>
        /// Like CreateWorkItemAsync here, this lacks the library's validateOnly, bypassRules,
        /// suppressNotifications, expand and userState parameters. Every update is sent with none
        /// of those options.
        /// </summary>
        public async Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, int id, CancellationToken cancellationToken = default(CancellationToken))
        {
            var json = await Rest.SendAsync(new HttpMethod("PATCH"), $"_apis/wit/workItems/{id}", document, cancellationToken, JsonPatchMediaType)
                .ConfigureAwait(false);
            return WorkItem.FromJson(json);
        }

        /// <summary>
        /// The library's DeleteWorkItemAsync also takes a destroy flag, and this stub has none.
        /// When the answer is not a JSON object, this stub makes up a result that holds only the
        /// requested id.
        /// </summary>
        public async Task<WorkItemDelete> DeleteWorkItemAsync(int id, CancellationToken cancellationToken = default(CancellationToken))
        {
            var json = await Rest.SendAsync(HttpMethod.Delete, $"_apis/wit/workItems/{id}", (HttpContent)null, cancellationToken).ConfigureAwait(false);
            return json.Type == JTokenType.Object ? json.ToObject<WorkItemDelete>(RestTransport.Serializer) : new WorkItemDelete { Id = id };
        }

        /// <summary>Uploads the stream's bytes; the returned URL is what an AttachedFile relation points at.</summary>
        public async Task<AttachmentReference> CreateAttachmentAsync(Stream uploadStream, Guid project, string fileName,
            CancellationToken cancellationToken = default(CancellationToken))
        {
            // The library's CreateAttachmentAsync also takes optional uploadType and areaPath
            // arguments. This stub has neither and posts the whole stream in a single request.
            var content = new StreamContent(uploadStream);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            var json = await Rest.SendAsync(HttpMethod.Post, $"{project}/_apis/wit/attachments?fileName={RestTransport.Escape(fileName)}", content,
                cancellationToken).ConfigureAwait(false);
            return json.ToObject<AttachmentReference>(RestTransport.Serializer);
        }

        private static string Expand(WorkItemTypeFieldsExpandLevel? expand)
        {
            return expand == null ? "" : "?$expand=" + char.ToLowerInvariant(expand.Value.ToString()[0]) + expand.Value.ToString().Substring(1);
        }

        private static string Query(List<string> query)
        {
            return query.Count == 0 ? "" : "?" + string.Join("&", query);
        }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public class WorkItem
    {
        public int? Id { get; set; }
        public int? Rev { get; set; }
        public IDictionary<string, object> Fields { get; set; }
        public IList<WorkItemRelation> Relations { get; set; }
        public string Url { get; set; }

        /// <summary>
        /// Field values keep the JSON types (long, double, bool, string, DateTime); identity objects become IdentityRef.
        /// </summary>
        internal static WorkItem FromJson(JToken json)
        {
            var workItem = json.ToObject<WorkItem>(RestTransport.Serializer);
            if (workItem.Fields != null)
            {
                foreach (var key in workItem.Fields.Keys.ToList())
                {
                    if (workItem.Fields[key] is JObject value && (value["uniqueName"] != null || value["displayName"] != null))
                    {
                        workItem.Fields[key] = value.ToObject<IdentityRef>(RestTransport.Serializer);
                    }
                }
            }

            return workItem;
        }
    }

    public class WorkItemRelation
    {
        public string Rel { get; set; }
        public string Url { get; set; }
        public IDictionary<string, object> Attributes { get; set; }
    }

    public class WorkItemRelationType
    {
        public string ReferenceName { get; set; }
        public string Name { get; set; }
        public IDictionary<string, object> Attributes { get; set; }
    }

    public class WorkArtifactLink
    {
        public string ArtifactType { get; set; }
        public string LinkType { get; set; }
        public string ToolType { get; set; }
    }

    public class WorkItemField
    {
        public string ReferenceName { get; set; }
        public string Name { get; set; }
        public FieldType Type { get; set; }
        public bool IsIdentity { get; set; }
    }

    public enum FieldType
    {
        String,
        Integer,
        DateTime,
        PlainText,
        Html,
        TreePath,
        History,
        Double,
        Guid,
        Boolean,
        Identity,
        PicklistString,
        PicklistInteger,
        PicklistDouble
    }

    public class WorkItemTypeFieldInstance
    {
        public string Name { get; set; }
        public string ReferenceName { get; set; }
        public string[] AllowedValues { get; set; }
        public object DefaultValue { get; set; }
    }

    public enum WorkItemTypeFieldsExpandLevel
    {
        None,
        AllowedValues,
        DependentFields,
        All
    }

    public enum WorkItemExpand
    {
        None,
        Relations,
        Fields,
        Links,
        All
    }

    public class WorkItemComments
    {
        public int TotalCount { get; set; }
        public int Count { get; set; }
        public IEnumerable<WorkItemComment> Comments { get; set; }
    }

    public class WorkItemComment
    {
        public int Revision { get; set; }
        public string Text { get; set; }
        public IdentityRef RevisedBy { get; set; }
        public DateTime RevisedDate { get; set; }
    }

    public class WorkItemClassificationNode
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public bool? HasChildren { get; set; }
        public IEnumerable<WorkItemClassificationNode> Children { get; set; }
    }

    public enum TreeStructureGroup
    {
        Areas,
        Iterations
    }

    public class Wiql
    {
        public string Query { get; set; }
    }

    public class WorkItemQueryResult
    {
        public IEnumerable<WorkItemReference> WorkItems { get; set; }
    }

    public class WorkItemReference
    {
        public int Id { get; set; }
        public string Url { get; set; }
    }

    public class WorkItemType
    {
        public string Name { get; set; }
    }

    public class AttachmentReference
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// The library's WorkItemDelete also carries the code, deleted-by, deleted date, name, project,
    /// type and url of the deletion. This stub keeps only Id, so the other values in the server's
    /// answer are dropped.
    /// </summary>
    public class WorkItemDelete
    {
        public int? Id { get; set; }
    }
}
