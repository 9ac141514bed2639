/*
 * Wraps a SOAP WorkItem as a generic item that can be fetched. Revisions, links, fields,
 * attachments and comments are wrapped lazily on first access and cached, and the comments view is
 * built from the revision collection. Scalar properties read the work item on each call, History
 * writes straight through, and the implicit conversion hands back the wrapped WorkItem.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Attachments;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using synchronizer.Connectors.Tfs.Soap.Models.Attachments;
using synchronizer.Connectors.Tfs.Soap.Models.Links;

namespace synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapItem : IItem, IFetchable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapItem));
        private readonly WorkItem workItem;
        private IRemoteLinkCollection remoteLinkCollection;
        private IAttachmentCollection attachmentCollection;
        private IItemsLinkCollection itemsLinkCollection;
        private TfsSoapRevisionCollection revisionCollection;
        private IFields fields;
        private TfsSoapCommentsCollection commentsCollection;

        public virtual int Id => workItem.Id;
        public string ProjectId { get; }
        /// <summary>
        /// The ?? assignment builds each wrapper on first read and returns the cached one
        /// afterwards.
        /// </summary>
        public IRevisionCollection RevisionCollection => revisionCollection ?? (revisionCollection = new TfsSoapRevisionCollection(workItem.Revisions));
        public IRemoteLinkCollection RemoteLinkCollection => remoteLinkCollection ?? (remoteLinkCollection = new TfsSoapRemoteLinkCollection(workItem.Links));
        public IItemsLinkCollection ItemsLinkCollection => itemsLinkCollection ?? (itemsLinkCollection = new TfsSoapItemsLinkCollection(workItem));
        public string TypeName => workItem.Type.Name;
        public IFields Fields => fields ?? (fields = new TfsSoapFields(workItem.Fields));
        public int Revision => workItem.Revision;
        public string State => workItem.State;
        public bool IsDirty => workItem.IsDirty;
        /// <summary>
        /// Converted to UTC on every read.
        /// </summary>
        public DateTime ChangedDate => workItem.ChangedDate.ToUniversalTime();
        public IAttachmentCollection AttachmentCollection => attachmentCollection ?? (attachmentCollection = new TfsSoapAttachmentCollection(workItem.Attachments));
        public ICommentCollection CommentCollection => commentsCollection ?? (commentsCollection = new TfsSoapCommentsCollection(RevisionCollection));
        public string History
        {
            get => workItem.History;
            set => workItem.History = value;
        }

        /// <summary>
        /// Leaves workItem null and ProjectId unset.
        /// </summary>
        public TfsSoapItem()
        {
        }

        /// <summary>
        /// Builds a new work item of the given type, and ProjectId stays null.
        /// </summary>
        public TfsSoapItem(WorkItemType workItemType)
        {
            workItem = new WorkItem(workItemType);
        }

        public TfsSoapItem(WorkItem workItem)
        {
            this.workItem = workItem;
            // ProjectId is the project's GUID in string form, set only by this constructor.
            ProjectId = workItem.Project.Guid.ToString();
        }

        public static implicit operator WorkItem(TfsSoapItem tfsSoapItem) => tfsSoapItem.workItem;

        /// <summary>
        /// Artifact URIs read vstfs:///{tool}/{artifact type}/{id}, so "Changeset" gives the
        /// vstfs:///VersionControl/Changeset/ links and "Commit" the vstfs:///Git/Commit/ ones.
        /// </summary>
        public IEnumerable<string> GetExternalLinks(string linkType)
        {
            return workItem.Links.OfType<ExternalLink>().Select(link => link.LinkedArtifactUri)
                .Where(uri => uri.Split('/').ElementAtOrDefault(4) == linkType);
        }

        public Task Fetch(CancellationToken cancellationToken)
        {
            // Refreshes the work item synchronously and returns an already-completed task; the
            // token is not consulted.
            workItem.SyncToLatest();

            return Task.CompletedTask;
        }
    }
}
