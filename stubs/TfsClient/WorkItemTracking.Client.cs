// Stands in for the TFS client library (Microsoft.TeamFoundation.WorkItemTracking.Client, .Proxy, .Common): the
// work item object model (store, projects, types, fields, work items, links, attachments, revisions, queries).
// The real library speaks SOAP; this one reads and writes through the server's REST routes (see WitService).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.TeamFoundation.Client;
using Newtonsoft.Json.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>The work item store of one project collection.</summary>
    public class WorkItemStore
    {
        private ProjectCollection projects;
        private WorkItemLinkTypeCollection workItemLinkTypes;

        internal WorkItemStore(TfsTeamProjectCollection collection)
        {
            TeamProjectCollection = collection;
            Service = new WitService(collection.Rest);
            ClientService = new Proxy.WorkItemServer(Service);
        }

        public TfsTeamProjectCollection TeamProjectCollection { get; }

        internal WitService Service { get; }

        public Proxy.WorkItemServer ClientService { get; }

        public ProjectCollection Projects => projects ?? (projects = new ProjectCollection(Service.ReadProjects(this)));

        public WorkItemLinkTypeCollection WorkItemLinkTypes => workItemLinkTypes ?? (workItemLinkTypes = new WorkItemLinkTypeCollection(Service.ReadLinkTypes()));

        /// <summary>The latest revision of the work item; DeniedOrNotExistException when it does not exist.</summary>
        public WorkItem GetWorkItem(int id)
        {
            var json = Service.ReadWorkItem(id);
            if (json == null)
            {
                throw new DeniedOrNotExistException($"TF26198: The work item does not exist, or you do not have permission to access it ({id}).");
            }

            var workItem = new WorkItem(this);
            workItem.Load(json);
            return workItem;
        }

        /// <summary>Destroys the work items for good; the result lists the ids that could not be destroyed.</summary>
        public IEnumerable<WorkItemOperationError> DestroyWorkItems(IEnumerable<int> ids)
        {
            var errors = new List<WorkItemOperationError>();
            foreach (var id in ids)
            {
                try
                {
                    Service.DestroyWorkItem(id);
                }
                catch (Exception e)
                {
                    errors.Add(new WorkItemOperationError(id, e));
                }
            }

            return errors;
        }

        /// <summary>Drops the cached metadata (projects, types, fields, link types); it is read again on next use.</summary>
        public void RefreshCache()
        {
            projects = null;
            workItemLinkTypes = null;
        }

        /// <summary>Brings the metadata cache up to date with the server.</summary>
        public void SyncToCache()
        {
            RefreshCache();
        }

        internal Project FindProject(string name)
        {
            return Projects.Cast<Project>().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class WorkItemOperationError
    {
        internal WorkItemOperationError(int id, Exception exception)
        {
            Id = id;
            Exception = exception;
        }

        public int Id { get; }
        public Exception Exception { get; }
    }

    public class ProjectCollection : IEnumerable<Project>
    {
        private readonly List<Project> projects;

        internal ProjectCollection(IEnumerable<Project> projects)
        {
            this.projects = projects.ToList();
        }

        public int Count => projects.Count;

        public Project this[string projectName] =>
            projects.FirstOrDefault(p => string.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase))
            ?? throw new DeniedOrNotExistException($"TF26171: The project {projectName} does not exist.");

        public IEnumerator<Project> GetEnumerator() => projects.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Project
    {
        private WorkItemTypeCollection workItemTypes;
        private NodeCollection areaRootNodes;
        private NodeCollection iterationRootNodes;

        internal Project(WorkItemStore store, int id, Guid guid, string name, Uri uri)
        {
            Store = store;
            Id = id;
            Guid = guid;
            Name = name;
            Uri = uri;
        }

        public WorkItemStore Store { get; }
        public int Id { get; }
        public Guid Guid { get; }
        public string Name { get; }

        /// <summary>vstfs:///Classification/TeamProject/{guid}; its path ends with /{guid}.</summary>
        public Uri Uri { get; }

        public WorkItemTypeCollection WorkItemTypes => workItemTypes ?? (workItemTypes = new WorkItemTypeCollection(Store.Service.ReadWorkItemTypes(this)));

        public NodeCollection AreaRootNodes => areaRootNodes ?? (areaRootNodes = Store.Service.ReadRootNodes(this, "areas"));

        public NodeCollection IterationRootNodes => iterationRootNodes ?? (iterationRootNodes = Store.Service.ReadRootNodes(this, "iterations"));
    }

    public class WorkItemTypeCollection : IEnumerable<WorkItemType>
    {
        private readonly List<WorkItemType> types;

        internal WorkItemTypeCollection(IEnumerable<WorkItemType> types)
        {
            this.types = types.ToList();
        }

        public int Count => types.Count;

        public WorkItemType this[string typeName] =>
            types.FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase))
            ?? throw new WorkItemTypeDeniedOrNotExistException($"TF26007: The type name {typeName} was not recognized.");

        public WorkItemType this[int index] => types[index];

        public IEnumerator<WorkItemType> GetEnumerator() => types.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorkItemType
    {
        internal WorkItemType(Project project, string name, IEnumerable<FieldDefinition> fieldDefinitions)
        {
            Project = project;
            Name = name;
            FieldDefinitions = new FieldDefinitionCollection(fieldDefinitions);
        }

        public Project Project { get; }
        public string Name { get; }
        public FieldDefinitionCollection FieldDefinitions { get; }
        public WorkItemStore Store => Project.Store;
    }

    public class FieldDefinitionCollection : IEnumerable<FieldDefinition>
    {
        private readonly List<FieldDefinition> definitions;

        internal FieldDefinitionCollection(IEnumerable<FieldDefinition> definitions)
        {
            this.definitions = definitions.ToList();
        }

        public int Count => definitions.Count;

        /// <summary>By reference name or name; null when the type has no such field.</summary>
        internal FieldDefinition Find(string name) =>
            definitions.FirstOrDefault(d => string.Equals(d.ReferenceName, name, StringComparison.OrdinalIgnoreCase))
            ?? definitions.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Contains(string fieldName) => Find(fieldName) != null;

        public FieldDefinition this[string name] => Find(name) ?? throw new FieldDefinitionNotExistException($"TF26027: A field definition {name} in the work item type definition file does not exist.");

        public IEnumerator<FieldDefinition> GetEnumerator() => definitions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FieldDefinition
    {
        internal FieldDefinition(string referenceName, string name, FieldType fieldType, bool isIdentity, IEnumerable<string> allowedValues, object defaultValue)
        {
            ReferenceName = referenceName;
            Name = name;
            FieldType = fieldType;
            IsIdentity = isIdentity;
            AllowedValues = new AllowedValuesCollection(allowedValues ?? Enumerable.Empty<string>());
            DefaultValue = defaultValue;
        }

        public string ReferenceName { get; }
        public string Name { get; }
        public FieldType FieldType { get; }
        internal bool IsIdentity { get; }
        internal object DefaultValue { get; }

        /// <summary>Identity fields hold user names.</summary>
        public bool IsUserNameField => IsIdentity;

        public AllowedValuesCollection AllowedValues { get; }

        public Type SystemType
        {
            get
            {
                switch (FieldType)
                {
                    case FieldType.Integer:
                        return typeof(int);
                    case FieldType.Double:
                        return typeof(double);
                    case FieldType.DateTime:
                        return typeof(DateTime);
                    case FieldType.Boolean:
                        return typeof(bool);
                    case FieldType.Guid:
                        return typeof(Guid);
                    default:
                        return typeof(string);
                }
            }
        }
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
        Boolean
    }

    public class AllowedValuesCollection : IEnumerable<string>
    {
        private readonly List<string> values;

        internal AllowedValuesCollection(IEnumerable<string> values)
        {
            this.values = values.ToList();
        }

        public int Count => values.Count;

        public bool Contains(string value) => values.Contains(value);

        public string this[int index] => values[index];

        public IEnumerator<string> GetEnumerator() => values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class NodeCollection : IEnumerable<Node>
    {
        private readonly List<Node> nodes;

        internal NodeCollection(IEnumerable<Node> nodes)
        {
            this.nodes = nodes.ToList();
        }

        public int Count => nodes.Count;

        public IEnumerator<Node> GetEnumerator() => nodes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An area or iteration node; Path is like Project\Sprint 1.</summary>
    public class Node
    {
        internal Node(string name, string path, IEnumerable<Node> children)
        {
            Name = name;
            Path = path;
            ChildNodes = new NodeCollection(children);
        }

        public string Name { get; }
        public string Path { get; }
        public NodeCollection ChildNodes { get; }
    }

    /// <summary>A work item: field values, links and attachments kept in memory until Save.</summary>
    public class WorkItem
    {
        private readonly Dictionary<string, object> originalValues = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private FieldCollection fields;
        private LinkCollection links;
        private AttachmentCollection attachments;
        private RevisionCollection revisions;
        private WorkItemType type;

        internal WorkItem(WorkItemStore store)
        {
            Store = store;
        }

        /// <summary>A new, unsaved work item of the type, with the type's default values.</summary>
        public WorkItem(WorkItemType type)
        {
            Store = type.Store;
            this.type = type;
            fields = new FieldCollection(this, type.FieldDefinitions.Select(d => new Field(this, d, d.DefaultValue)));
            fields["System.WorkItemType"].SetOriginal(type.Name);
            fields["System.TeamProject"].SetOriginal(type.Project.Name);
            // In this stub the initial state is just the first allowed value of System.State. The
            // client library takes it from the type's rules, meaning the transition out of the
            // empty state.
            if (fields.Contains("System.State") && fields["System.State"].Value == null && fields["System.State"].AllowedValues.Count > 0)
            {
                fields["System.State"].Value = fields["System.State"].AllowedValues[0];
            }

            links = new LinkCollection(Enumerable.Empty<Link>());
            attachments = new AttachmentCollection(Enumerable.Empty<Attachment>());
            revisions = new RevisionCollection(Enumerable.Empty<Revision>());
        }

        public WorkItemStore Store { get; }

        public int Id { get; private set; }

        public int Rev => Revision;

        public int Revision { get; private set; }

        public WorkItemType Type => type;

        public Project Project => type?.Project;

        public FieldCollection Fields => fields;

        public LinkCollection Links => links;

        public AttachmentCollection Attachments => attachments;

        public RevisionCollection Revisions => revisions ?? (revisions = new RevisionCollection(Store.Service.ReadRevisions(this)));

        public string State => fields.Contains("System.State") ? fields["System.State"].Value as string : null;

        public DateTime ChangedDate => fields.Contains("System.ChangedDate") && fields["System.ChangedDate"].Value is DateTime date ? date : DateTime.MinValue;

        /// <summary>The comment that goes with the next save; empty after a save or reload.</summary>
        public string History
        {
            get => fields.Contains("System.History") ? fields["System.History"].Value as string ?? string.Empty : string.Empty;
            set => fields["System.History"].Value = value;
        }

        public bool IsDirty => Id == 0 || fields.Any(f => f.IsDirty) || links.IsDirty || attachments.IsDirty;

        /// <summary>The fields whose values break their rules (required without value, value outside the allowed values).</summary>
        public ArrayList Validate()
        {
            return new ArrayList(fields.Where(f => !f.IsValid).ToList());
        }

        public bool IsValid()
        {
            return Validate().Count == 0;
        }

        public void Save()
        {
            Save(SaveFlags.None);
        }

        /// <summary>
        /// Sends the changed fields, links and attachments. Without MergeAll a save against an outdated revision fails
        /// with ItemAlreadyUpdatedOnServerException; with MergeAll it fails only when the server changed a field this
        /// item changes too.
        /// </summary>
        public void Save(SaveFlags saveFlags)
        {
            var invalid = Validate();
            if (invalid.Count > 0)
            {
                throw new ValidationException($"TF237124: Work Item is not ready to save: {string.Join(", ", invalid.Cast<Field>().Select(f => f.ReferenceName))}");
            }

            var json = Store.Service.Save(this, saveFlags);
            Load(json);
        }

        /// <summary>Reloads the latest revision, dropping unsaved changes.</summary>
        public void SyncToLatest()
        {
            if (Id == 0)
            {
                return;
            }

            var json = Store.Service.ReadWorkItem(Id)
                       ?? throw new DeniedOrNotExistException($"TF26198: The work item does not exist, or you do not have permission to access it ({Id}).");
            Load(json);
        }

        internal IEnumerable<Field> ChangedFields => fields.Where(f => f.IsDirty);

        /// <summary>Takes the state of a REST work item (fields, relations).</summary>
        internal void Load(JToken json)
        {
            Id = (int)json["id"];
            Revision = (int)json["rev"];
            var values = (JObject)json["fields"] ?? new JObject();
            var projectName = (string)values["System.TeamProject"];
            var typeName = (string)values["System.WorkItemType"];
            var project = Store.FindProject(projectName) ?? throw new DeniedOrNotExistException($"TF26171: The project {projectName} does not exist.");
            type = project.WorkItemTypes[typeName];
            // A reload refills the collections in place: callers keep references to them across saves.
            var loadedFields = type.FieldDefinitions.Select(d => new Field(this, d, Convert(d, values[d.ReferenceName])));
            fields = fields?.Reset(loadedFields) ?? new FieldCollection(this, loadedFields);
            if (fields.Contains("System.History"))
            {
                fields["System.History"].SetOriginal(string.Empty);
            }

            var relations = ((json["relations"] as JArray) ?? new JArray()).ToList();
            var loadedLinks = relations.Select((r, i) => Store.Service.ToLink(Store, r, i)).Where(l => l != null);
            links = links?.Reset(loadedLinks) ?? new LinkCollection(loadedLinks);
            var loadedAttachments = relations.Where(r => (string)r["rel"] == "AttachedFile").Select(r => new Attachment(r));
            attachments = attachments?.Reset(loadedAttachments) ?? new AttachmentCollection(loadedAttachments);
            revisions = revisions?.Reset(Store.Service.ReadRevisions(this));
        }

        /// <summary>JSON field value to the CLR type of the field; identities become their display form.</summary>
        internal static object Convert(FieldDefinition definition, JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            if (value.Type == JTokenType.Object)
            {
                var displayName = (string)value["displayName"];
                return displayName ?? value.ToString();
            }

            switch (definition.FieldType)
            {
                case FieldType.Integer:
                    return value.ToObject<int>();
                case FieldType.Double:
                    return value.ToObject<double>();
                case FieldType.Boolean:
                    return value.ToObject<bool>();
                case FieldType.DateTime:
                    return value.Type == JTokenType.Date
                        ? ((DateTime)value).ToUniversalTime()
                        : DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                default:
                    return value.Type == JTokenType.Date ? ((DateTime)value).ToUniversalTime().ToString("o") : value.ToString();
            }
        }
    }

    public class FieldCollection : IEnumerable<Field>
    {
        private readonly WorkItem workItem;
        private readonly List<Field> fields;

        internal FieldCollection(WorkItem workItem, IEnumerable<Field> fields)
        {
            this.workItem = workItem;
            this.fields = fields.ToList();
        }

        public int Count => fields.Count;

        internal FieldCollection Reset(IEnumerable<Field> loaded)
        {
            fields.Clear();
            fields.AddRange(loaded);
            return this;
        }

        internal Field Find(string name) =>
            fields.FirstOrDefault(f => string.Equals(f.ReferenceName, name, StringComparison.OrdinalIgnoreCase))
            ?? fields.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>The field by reference name or name; FieldDefinitionNotExistException for a field the type lacks.</summary>
        public Field this[string name] => Find(name) ?? throw new FieldDefinitionNotExistException($"TF26027: A field definition {name} in the work item type definition file does not exist.");

        public bool Contains(string fieldName) => Find(fieldName) != null;

        public IEnumerator<Field> GetEnumerator() => fields.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Field
    {
        private object value;
        private object originalValue;

        internal Field(WorkItem workItem, FieldDefinition definition, object value)
        {
            WorkItem = workItem;
            FieldDefinition = definition;
            this.value = value;
            originalValue = value;
        }

        internal Field(FieldDefinition definition, object value) : this(null, definition, value)
        {
        }

        public WorkItem WorkItem { get; }
        public FieldDefinition FieldDefinition { get; }
        public string Name => FieldDefinition.Name;
        public string ReferenceName => FieldDefinition.ReferenceName;
        public AllowedValuesCollection AllowedValues => FieldDefinition.AllowedValues;

        /// <summary>An unset text field reads as the empty string, as the client library gives it.</summary>
        public object Value
        {
            get => value ?? (FieldDefinition.SystemType == typeof(string) ? string.Empty : null);
            set => this.value = value;
        }

        public object OriginalValue => originalValue;

        /// <summary>The value, or the field's default when it has none.</summary>
        public object ValueWithServerDefault => value ?? FieldDefinition.DefaultValue;

        public bool IsDirty => !Equals(Normalize(value), Normalize(originalValue));

        /// <summary>A value outside a non-empty allowed values list is invalid; an empty value is always allowed here.</summary>
        public bool IsValid
        {
            // Only the allowed values list is checked here, so a required field left empty still
            // counts as valid. The client library's validation also reports empty required fields
            // and other rule failures.
            get
            {
                var text = value as string ?? value?.ToString();
                return string.IsNullOrEmpty(text) || AllowedValues.Count == 0 || AllowedValues.Contains(text);
            }
        }

        internal void SetOriginal(object newValue)
        {
            value = newValue;
            originalValue = newValue;
        }

        private static object Normalize(object v) => v is string s && s.Length == 0 ? null : v;
    }

    public class RevisionCollection : IEnumerable<Revision>
    {
        private readonly List<Revision> revisions;

        internal RevisionCollection(IEnumerable<Revision> revisions)
        {
            this.revisions = revisions.ToList();
        }

        internal RevisionCollection Reset(IEnumerable<Revision> loaded)
        {
            revisions.Clear();
            revisions.AddRange(loaded);
            return this;
        }

        public int Count => revisions.Count;

        public Revision this[int index] => revisions[index];

        public IEnumerator<Revision> GetEnumerator() => revisions.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One saved state of a work item; History holds the comment saved with it.</summary>
    public class Revision
    {
        internal Revision(WorkItem workItem, int index, IEnumerable<Field> fields)
        {
            WorkItem = workItem;
            Index = index;
            Fields = new FieldCollection(workItem, fields);
        }

        public WorkItem WorkItem { get; }
        public int Index { get; }
        public FieldCollection Fields { get; }
    }

    /// <summary>The links of a work item; changes are sent on save.</summary>
    public class LinkCollection : Collection<Link>
    {
        private readonly List<Link> loaded;

        internal LinkCollection(IEnumerable<Link> links) : base(links.ToList())
        {
            loaded = Items.ToList();
        }

        internal LinkCollection Reset(IEnumerable<Link> links)
        {
            Clear();
            loaded.Clear();
            foreach (var link in links)
            {
                Add(link);
                loaded.Add(link);
            }
            return this;
        }

        internal bool IsDirty => Added.Any() || Removed.Any();

        internal IEnumerable<Link> Added => Items.Where(l => !loaded.Contains(l));

        /// <summary>Links loaded from the server and removed since (each knows its relation index on the server).</summary>
        internal IEnumerable<Link> Removed => loaded.Where(l => !Items.Contains(l));
    }

    public abstract class Link
    {
        internal int RelationIndex { get; set; } = -1;
    }

    public class Hyperlink : Link
    {
        public Hyperlink(string location)
        {
            Location = location;
        }

        public string Location { get; }
        public string Comment { get; set; }
    }

    /// <summary>A link to another work item through one end of a link type.</summary>
    public class RelatedLink : Link
    {
        public RelatedLink(WorkItemLinkTypeEnd linkTypeEnd, int relatedWorkItemId)
        {
            LinkTypeEnd = linkTypeEnd;
            RelatedWorkItemId = relatedWorkItemId;
        }

        public WorkItemLinkTypeEnd LinkTypeEnd { get; }
        public int RelatedWorkItemId { get; }
    }

    /// <summary>A link from a source to a target work item through one end of a link type.</summary>
    public class WorkItemLink : RelatedLink
    {
        public WorkItemLink(WorkItemLinkTypeEnd linkTypeEnd, int sourceId, int targetId) : base(linkTypeEnd, targetId)
        {
            SourceId = sourceId;
            TargetId = targetId;
        }

        public int SourceId { get; }
        public int TargetId { get; }
    }

    /// <summary>A link to something that is not a work item (changeset, commit, ...).</summary>
    public class ExternalLink : Link
    {
        internal ExternalLink(string linkedArtifactUri, string artifactLinkTypeName)
        {
            LinkedArtifactUri = linkedArtifactUri;
            ArtifactLinkTypeName = artifactLinkTypeName;
        }

        public string LinkedArtifactUri { get; }
        public string ArtifactLinkTypeName { get; }
    }

    public class WorkItemLinkTypeCollection : IEnumerable<WorkItemLinkType>
    {
        private readonly List<WorkItemLinkType> linkTypes;

        internal WorkItemLinkTypeCollection(IEnumerable<WorkItemLinkType> linkTypes)
        {
            this.linkTypes = linkTypes.ToList();
        }

        public int Count => linkTypes.Count;

        public IEnumerator<WorkItemLinkType> GetEnumerator() => linkTypes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorkItemLinkType
    {
        public enum Topology
        {
            Network,
            DirectedNetwork,
            Dependency,
            Tree
        }

        internal WorkItemLinkType(string referenceName, string forwardName, string reverseName, Topology topology, bool isActive, bool isDirectional,
            bool isNonCircular)
        {
            ReferenceName = referenceName;
            LinkTopology = topology;
            IsActive = isActive;
            IsDirectional = isDirectional;
            IsNonCircular = isNonCircular;
            ForwardEnd = new WorkItemLinkTypeEnd(this, forwardName, true);
            ReverseEnd = isDirectional ? new WorkItemLinkTypeEnd(this, reverseName, false) : ForwardEnd;
        }

        public string ReferenceName { get; }
        public WorkItemLinkTypeEnd ForwardEnd { get; }
        public WorkItemLinkTypeEnd ReverseEnd { get; }
        public Topology LinkTopology { get; }
        public bool IsActive { get; }
        public bool IsDirectional { get; }
        public bool IsNonCircular { get; }
    }

    public class WorkItemLinkTypeEnd
    {
        internal WorkItemLinkTypeEnd(WorkItemLinkType linkType, string name, bool isForwardLink)
        {
            LinkType = linkType;
            Name = name;
            IsForwardLink = isForwardLink;
        }

        public WorkItemLinkType LinkType { get; }
        public string Name { get; }
        public bool IsForwardLink { get; }

        /// <summary>The end's reference name as the REST relations carry it (e.g. System.LinkTypes.Hierarchy-Reverse).</summary>
        public string ImmutableName => LinkType.IsDirectional ? LinkType.ReferenceName + (IsForwardLink ? "-Forward" : "-Reverse") : LinkType.ReferenceName;
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private readonly List<Attachment> attachments;

        internal AttachmentCollection(IEnumerable<Attachment> attachments)
        {
            this.attachments = attachments.ToList();
        }

        internal AttachmentCollection Reset(IEnumerable<Attachment> loaded)
        {
            attachments.Clear();
            attachments.AddRange(loaded);
            return this;
        }

        public int Count => attachments.Count;

        internal bool IsDirty => attachments.Any(a => a.IsNew);

        internal IEnumerable<Attachment> Added => attachments.Where(a => a.IsNew);

        public int Add(Attachment attachment)
        {
            attachments.Add(attachment);
            return attachments.Count - 1;
        }

        public IEnumerator<Attachment> GetEnumerator() => attachments.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A file attached to a work item; one made from a local path is uploaded when the work item is saved.</summary>
    public class Attachment
    {
        public Attachment(string path) : this(path, null)
        {
        }

        public Attachment(string path, string comment)
        {
            var file = new FileInfo(path);
            LocalPath = file.FullName;
            Name = file.Name;
            Length = file.Length;
            Comment = comment;
        }

        internal Attachment(JToken relation)
        {
            var attributes = relation["attributes"] as JObject ?? new JObject();
            Uri = new Uri((string)relation["url"]);
            Name = (string)attributes["name"] ?? Uri.Segments.Last();
            Length = attributes["resourceSize"]?.ToObject<long>() ?? 0;
            Comment = (string)attributes["comment"];
        }

        internal string LocalPath { get; }
        internal bool IsNew => Uri == null;

        public string Name { get; }
        public long Length { get; }
        public string Comment { get; set; }

        /// <summary>Download URL; null until the work item holding a new attachment is saved.</summary>
        public Uri Uri { get; internal set; }
    }

    public class WorkItemCollection : IEnumerable<WorkItem>
    {
        private readonly WorkItemStore store;
        private readonly List<int> ids;

        internal WorkItemCollection(WorkItemStore store, IEnumerable<int> ids)
        {
            this.store = store;
            this.ids = ids.ToList();
        }

        /// <summary>How many work items are read from the server per page while enumerating.</summary>
        public int PageSize { get; set; } = 50;

        public int Count => ids.Count;

        public WorkItem this[int index] => store.GetWorkItem(ids[index]);

        /// <summary>
        /// Each work item is fetched with its own GetWorkItem request, and the indexer above
        /// fetches again on every access. PageSize is never read, unlike the client library, which
        /// loads PageSize work items per round trip.
        /// </summary>
        public IEnumerator<WorkItem> GetEnumerator()
        {
            foreach (var id in ids)
            {
                yield return store.GetWorkItem(id);
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public interface ICancelableAsyncResult : IAsyncResult
    {
        void Cancel();
    }

    /// <summary>A WIQL query against the store.</summary>
    public class Query
    {
        private readonly WorkItemStore store;

        public Query(WorkItemStore store, string wiql)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            QueryString = wiql;
        }

        public string QueryString { get; }

        /// <summary>
        /// In this stub the WIQL query runs to completion before BeginQuery returns, and any error
        /// is kept until EndQuery. In the client library BeginQuery returns at once while the query
        /// runs.
        /// </summary>
        public ICancelableAsyncResult BeginQuery()
        {
            var result = new QueryAsyncResult();
            try
            {
                result.Ids = store.Service.Query(QueryString);
            }
            catch (Exception e)
            {
                result.Error = e;
            }

            return result;
        }

        public WorkItemCollection EndQuery(ICancelableAsyncResult asyncResult)
        {
            var result = (QueryAsyncResult)asyncResult;
            if (result.Error != null)
            {
                throw result.Error;
            }

            return new WorkItemCollection(store, result.Ids);
        }

        private class QueryAsyncResult : ICancelableAsyncResult
        {
            private readonly ManualResetEvent waitHandle = new ManualResetEvent(true);

            internal List<int> Ids { get; set; }
            internal Exception Error { get; set; }
            public bool IsCompleted => true;
            public WaitHandle AsyncWaitHandle => waitHandle;
            public object AsyncState => null;
            public bool CompletedSynchronously => true;

            /// <summary>
            /// Cancel does nothing here because the query has already finished when BeginQuery
            /// returns. In the client library it stops a running query.
            /// </summary>
            public void Cancel()
            {
            }
        }
    }

    [Flags]
    public enum SaveFlags
    {
        None = 0,
        MergeLinks = 1,
        MergeAll = 2
    }

    /// <summary>A user as the work item store knows it.</summary>
    public class User
    {
        internal User(string displayName, string accountName)
        {
            DisplayName = displayName;
            AccountName = accountName;
        }

        public string DisplayName { get; }
        public string AccountName { get; }
    }

    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }

    public class DeniedOrNotExistException : Exception
    {
        public DeniedOrNotExistException(string message) : base(message)
        {
        }
    }

    public class WorkItemTypeDeniedOrNotExistException : DeniedOrNotExistException
    {
        public WorkItemTypeDeniedOrNotExistException(string message) : base(message)
        {
        }
    }

    public class ItemAlreadyUpdatedOnServerException : Exception
    {
        public ItemAlreadyUpdatedOnServerException(string message) : base(message)
        {
        }
    }

    public class FieldDefinitionNotExistException : Exception
    {
        public FieldDefinitionNotExistException(string message) : base(message)
        {
        }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Proxy
{
    using Microsoft.TeamFoundation.WorkItemTracking.Client;

    /// <summary>The store's low-level service; only the attachment size limit is offered.</summary>
    public class WorkItemServer
    {
        private readonly WitService service;
        private long? maxAttachmentSize;

        internal WorkItemServer(WitService service)
        {
            this.service = service;
        }

        public long MaxAttachmentSize => maxAttachmentSize ?? (maxAttachmentSize = service.ReadMaxAttachmentSize()).Value;
    }

    /// <summary>Attachment as the low-level service describes it.</summary>
    public class Attachment
    {
        public string Name { get; set; }
        public long Length { get; set; }
        public Uri Uri { get; set; }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Common
{
    // src/ imports this namespace but uses nothing from it.
    internal static class NamespacePlaceholder
    {
    }
}
