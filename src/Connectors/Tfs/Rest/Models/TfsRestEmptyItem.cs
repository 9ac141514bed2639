/*
 * Represents a work item that does not exist in TFS yet, carrying its type name, project and the
 * values to set before it is created. Fetch loads the type's field definitions into a new
 * TfsRestFields and gives the item empty remote-link and attachment collections. Until Fetch runs,
 * Fields, RemoteLinkCollection and AttachmentCollection return null. Reading RevisionCollection or
 * CommentCollection always throws. TfsRestItemsSink writes Id and Revision back onto the item
 * after it creates the work item.
 */
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Attachments;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using synchronizer.Connectors.Tfs.Rest.Models.Attachments;
using synchronizer.Connectors.Tfs.Rest.Models.Links;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestEmptyItem : IItem, IFetchable
    {
        private readonly SafeVssConnection safeVssConnection;
        private IFetchableFields fetchableFields;
        private IRemoteLinkCollection remoteLinkCollection;
        private TfsRestVersionControlLinkCollection versionControlLinkCollection;
        private IAttachmentCollection attachmentCollection;

        public int Id { get; set; }
        public string ProjectId { get; }

        public IRemoteLinkCollection RemoteLinkCollection => remoteLinkCollection;
        public IItemsLinkCollection ItemsLinkCollection => TfsRestItemsEmptyLinkCollection.Empty;
        public string TypeName { get; }
        public IFields Fields => fetchableFields;
        /// <summary>
        /// An item that is not yet in TFS has no revision history, so reading this throws
        /// EmptyObjectInvalidUsageException.
        /// </summary>
        public IRevisionCollection RevisionCollection => throw new EmptyObjectInvalidUsageException(nameof(RevisionCollection));
        public int Revision { get; set; }
        /// <summary>
        /// Gets the status of the issue.
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// Always true, so an item that is not yet in TFS always counts as changed.
        /// </summary>
        public bool IsDirty => true;

        public DateTime ChangedDate { get; set; }

        /// <summary>
        /// Reading this throws, so code that writes comments through
        /// TfsRestItemsSink.CreateComments cannot use an item of this type.
        /// </summary>
        public ICommentCollection CommentCollection => throw new EmptyObjectInvalidUsageException(nameof(CommentCollection));
        public IAttachmentCollection AttachmentCollection => attachmentCollection;
        
        /// <summary>
        /// Starts empty, and Fetch sets it to empty again.
        /// </summary>
        public string History { get; set; } = string.Empty;

        public TfsRestEmptyItem(string typeName, string projectId, SafeVssConnection safeVssConnection)
        {
            TypeName = typeName;
            ProjectId = projectId;
            this.safeVssConnection = safeVssConnection;
        }

        /// <summary>
        /// This returns no links, because versionControlLinkCollection is never
        /// assigned in this class.
        /// </summary>
        public IEnumerable<string> GetExternalLinks(string linkType)
            => versionControlLinkCollection?.Links.ContainsKey(linkType) == true ?
                    versionControlLinkCollection.Links[linkType] :
                    Enumerable.Empty<string>();

        public async Task Fetch(CancellationToken cancellationToken)
        {
            // There are no stored values yet, so the definitions are looked up by project and type
            // name, and TfsRestFields starts with an empty value dictionary.
            fetchableFields = new TfsRestFields(ProjectId, TypeName, safeVssConnection);
            await fetchableFields.Fetch(cancellationToken).ConfigureAwait(false);

            // Both collections are replaced on every Fetch, so anything added to the earlier
            // instances is dropped.
            remoteLinkCollection = new TfsRestRemoteLinkCollection();
            attachmentCollection = new TfsRestAttachmentCollection();
            History = string.Empty;
        }
    }
}
