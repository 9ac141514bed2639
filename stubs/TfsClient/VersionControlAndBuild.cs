// Stands in for the TFS client library (Microsoft.TeamFoundation.VersionControl.Client, .Build.Client): changeset
// history of the version control server and the build server version. Read from the server over REST.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.TeamFoundation.Client;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
    public class VersionControlServer
    {
        private readonly TfsTeamProjectCollection collection;

        internal VersionControlServer(TfsTeamProjectCollection collection)
        {
            this.collection = collection;
        }

        public TfsTeamProjectCollection TeamProjectCollection => collection;

        /// <summary>Id of the newest changeset of the collection (0 when there is none).</summary>
        public int GetLatestChangesetId()
        {
            var json = collection.Rest.SendAsync(HttpMethod.Get, "_apis/tfvc/changesets?$top=1", (HttpContent)null, CancellationToken.None)
                .GetAwaiter().GetResult();
            var latest = (json["value"] as JArray)?.FirstOrDefault();
            return latest == null ? 0 : (int)latest["changesetId"];
        }

        /// <summary>Changesets touching the item path (recursively for RecursionType.Full) between the two versions, newest first.</summary>
        public IEnumerable<Changeset> QueryHistory(QueryHistoryParameters historyParameters)
        {
            var query = new List<string> { "searchCriteria.itemPath=" + RestTransport.Escape(historyParameters.ItemSpec) };
            if (historyParameters.VersionStart is ChangesetVersionSpec from)
            {
                query.Add("searchCriteria.fromId=" + from.ChangesetId);
            }

            if (historyParameters.VersionEnd is ChangesetVersionSpec to)
            {
                query.Add("searchCriteria.toId=" + to.ChangesetId);
            }

            if (historyParameters.Recursion != RecursionType.Full)
            {
                query.Add("searchCriteria.recursion=" + historyParameters.Recursion.ToString().ToLowerInvariant());
            }

            query.Add("$top=" + historyParameters.MaxResults);
            var json = collection.Rest.SendAsync(HttpMethod.Get, "_apis/tfvc/changesets?" + string.Join("&", query), (HttpContent)null,
                CancellationToken.None).GetAwaiter().GetResult();
            var result = new List<Changeset>();
            foreach (var summary in (json["value"] as JArray) ?? new JArray())
            {
                var id = (int)summary["changesetId"];
                var details = collection.Rest.SendAsync(HttpMethod.Get, $"_apis/tfvc/changesets/{id}?includeDetails=true&includeWorkItems=true",
                    (HttpContent)null, CancellationToken.None).GetAwaiter().GetResult();
                JToken changes = null;
                if (historyParameters.IncludeChanges)
                {
                    changes = collection.Rest.SendAsync(HttpMethod.Get, $"_apis/tfvc/changesets/{id}/changes", (HttpContent)null, CancellationToken.None)
                        .GetAwaiter().GetResult()["value"];
                }

                result.Add(Changeset.FromJson(details, changes));
            }

            return result;
        }
    }

    public class QueryHistoryParameters
    {
        public QueryHistoryParameters(string itemSpec, RecursionType recursion)
        {
            ItemSpec = itemSpec;
            Recursion = recursion;
        }

        public string ItemSpec { get; }
        public RecursionType Recursion { get; }
        public VersionSpec VersionStart { get; set; }
        public VersionSpec VersionEnd { get; set; }
        public int MaxResults { get; set; } = int.MaxValue;
        public bool IncludeChanges { get; set; }
        /// <summary>
        /// QueryHistory never reads SlotMode, so setting it changes nothing here. The client
        /// library passes it on to the server's history query.
        /// </summary>
        public bool SlotMode { get; set; }
    }

    public enum RecursionType
    {
        None = 0,
        OneLevel = 1,
        Full = 120
    }

    public abstract class VersionSpec
    {
    }

    public class ChangesetVersionSpec : VersionSpec
    {
        public ChangesetVersionSpec(int changesetId)
        {
            ChangesetId = changesetId;
        }

        public int ChangesetId { get; }
    }

    public class Changeset
    {
        public int ChangesetId { get; set; }
        public string Comment { get; set; }
        public string Committer { get; set; }
        public string Owner { get; set; }
        public DateTime CreationDate { get; set; }
        public CheckinNote CheckinNote { get; set; }
        public AssociatedWorkItemInfo[] AssociatedWorkItems { get; set; }
        public Change[] Changes { get; set; }

        internal static Changeset FromJson(JToken details, JToken changes)
        {
            var notes = ((details["checkinNotes"] as JArray) ?? new JArray())
                .Select(n => new CheckinNoteFieldValue((string)n["name"], (string)n["value"])).ToArray();
            var workItems = ((details["workItems"] as JArray) ?? new JArray())
                .Select(w => new AssociatedWorkItemInfo { Id = (int)w["id"], Title = (string)w["title"], WorkItemType = (string)w["workItemType"], State = (string)w["state"], AssignedTo = (string)w["assignedTo"] })
                .ToArray();
            return new Changeset
            {
                ChangesetId = (int)details["changesetId"],
                Comment = (string)details["comment"],
                Owner = IdentityName(details["author"]),
                Committer = IdentityName(details["checkedInBy"] ?? details["author"]),
                CreationDate = ((DateTime)details["createdDate"]).ToUniversalTime(),
                CheckinNote = new CheckinNote(notes),
                AssociatedWorkItems = workItems,
                Changes = ((changes as JArray) ?? new JArray()).Select(Change.FromJson).ToArray()
            };
        }

        private static string IdentityName(JToken identity)
        {
            if (identity == null || identity.Type == JTokenType.Null)
            {
                return null;
            }

            return identity.Type == JTokenType.Object ? (string)identity["uniqueName"] ?? (string)identity["displayName"] : (string)identity;
        }
    }

    public class CheckinNote
    {
        public CheckinNote(CheckinNoteFieldValue[] values)
        {
            Values = values;
        }

        public CheckinNoteFieldValue[] Values { get; }
    }

    public class CheckinNoteFieldValue
    {
        public CheckinNoteFieldValue(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class AssociatedWorkItemInfo
    {
        public int Id { get; internal set; }
        public string Title { get; internal set; }
        public string WorkItemType { get; internal set; }
        public string State { get; internal set; }
        public string AssignedTo { get; internal set; }
    }

    public class Change
    {
        public ChangeType ChangeType { get; internal set; }
        public Item Item { get; internal set; }

        internal static Change FromJson(JToken json)
        {
            var item = json["item"] ?? new JObject();
            ChangeType changeType;
            if (!Enum.TryParse(((string)json["changeType"] ?? "none").Replace(" ", ""), true, out changeType))
            {
                changeType = ChangeType.None;
            }

            return new Change
            {
                ChangeType = changeType,
                Item = new Item
                {
                    ItemId = (int?)item["itemId"] ?? 0,
                    ServerItem = (string)item["path"],
                    ItemType = (bool?)item["isFolder"] == true ? ItemType.Folder : ItemType.File
                }
            };
        }
    }

    public class Item
    {
        public int ItemId { get; internal set; }
        public ItemType ItemType { get; internal set; }
        public string ServerItem { get; internal set; }
    }

    public enum ItemType
    {
        Any = 0,
        Folder = 1,
        File = 2
    }

    [Flags]
    public enum ChangeType
    {
        None = 1,
        Add = 2,
        Edit = 4,
        Encoding = 8,
        Rename = 16,
        Delete = 32,
        Undelete = 64,
        Branch = 128,
        Merge = 256,
        Lock = 512,
        Rollback = 1024,
        SourceRename = 2048,
        Property = 8192
    }
}

namespace Microsoft.TeamFoundation.Build.Client
{
    public interface IBuildServer
    {
        BuildServerVersion BuildServerVersion { get; }
    }

    public enum BuildServerVersion
    {
        V1 = 1,
        V2 = 2,
        V3 = 3,
        V4 = 4,
        V5 = 5
    }

    internal class BuildServer : IBuildServer
    {
        private readonly TfsTeamProjectCollection collection;

        internal BuildServer(TfsTeamProjectCollection collection)
        {
            this.collection = collection;
        }

        /// <summary>Read from the server's build service description.</summary>
        public BuildServerVersion BuildServerVersion
        {
            get
            {
                var json = collection.Rest.SendAsync(HttpMethod.Get, "_apis/build/serverVersion", (HttpContent)null, CancellationToken.None)
                    .GetAwaiter().GetResult();
                return (BuildServerVersion)Enum.Parse(typeof(BuildServerVersion), (string)json["version"], true);
            }
        }
    }
}
