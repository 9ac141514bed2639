/*
 * Represents one work item read through the REST client and loaded in full by Fetch. Fetch gets
 * the work item with all expansions, then builds and fetches, one after another, its fields, work
 * item links, version control links, revision history and comments. Remote links and attachments
 * are built straight from the same relations. Type name, state and changed date are read from the
 * fetched fields last, so every member apart from Id and the connection is meaningful only after
 * Fetch completes.
 */
using LanguageExt;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Attachments;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Connectors.Tfs.Models.Links;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using synchronizer.Connectors.Tfs.Rest.Models.Attachments;
using synchronizer.Connectors.Tfs.Rest.Models.Links;
using synchronizer.Connectors.Tfs.Rest.Utils;
using synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestItem : IItem, IFetchable
    {
        private readonly SafeVssConnection safeVssConnection;
        private IFetchableFields fetchableFields;
        private IFetchableItemsLinkCollection fetchableItemsLinkCollection;
        private IFetchableRevisionCollection fetchableRevisionCollection;
        private IRemoteLinkCollection remoteLinkCollection;
        private IAttachmentCollection attachmentCollection;
        private TfsRestVersionControlLinkCollection versionControlLinkCollection;
        private TfsRestCommentCollection commentCollection;

        public int Id { get; }

        public string ProjectId { get; private set; }
        public IRemoteLinkCollection RemoteLinkCollection => remoteLinkCollection;
        public IItemsLinkCollection ItemsLinkCollection => fetchableItemsLinkCollection;
        public string TypeName { get; private set; }
        public IFields Fields => fetchableFields;
        public IRevisionCollection RevisionCollection => fetchableRevisionCollection;
        public int Revision { get; set; }
        public string State { get; private set; }
        /// <summary>
        /// Constant true, whatever has or hasn't changed.
        /// </summary>
        public bool IsDirty => true;
        public DateTime ChangedDate { get; private set; }
        public ICommentCollection CommentCollection => commentCollection;
        public IAttachmentCollection AttachmentCollection => attachmentCollection;
        public string History { get; set; } = string.Empty;

        public TfsRestItem(int itemId, SafeVssConnection safeVssConnection)
        {
            if (safeVssConnection == null)
            {
                throw new ArgumentNullException(nameof(safeVssConnection));
            }

            Id = itemId;
            this.safeVssConnection = safeVssConnection;
        }

        /// <summary>
        /// Requires a completed Fetch, since versionControlLinkCollection is assigned only there;
        /// an unknown link type gives an empty sequence rather than a lookup failure.
        /// </summary>
        public IEnumerable<string> GetExternalLinks(string linkType)
        {
            if (!versionControlLinkCollection.Links.ContainsKey(linkType))
            {
                return Enumerable.Empty<string>();
            }

            return versionControlLinkCollection.Links[linkType];
        }

        public async Task Fetch(CancellationToken cancellationToken)
        {
            WorkItemTrackingHttpClient client = safeVssConnection.GetClient<WorkItemTrackingHttpClient>();
            // WorkItemExpand.All asks for relations along with fields, and asOf null reads the
            // current state.
            WorkItem result = await client.GetWorkItemAsync(Id, expand: WorkItemExpand.All, asOf: null, cancellationToken: cancellationToken).ConfigureAwait(false);
            // History is cleared on every Fetch, including a repeated one.
            History = string.Empty;
            ProjectId = result.ProjectId();
            fetchableFields = new TfsRestFields(result.Fields, safeVssConnection);
            // Fields must be fetched before the reads at the end of this method, which go through
            // the Fields indexer.
            await fetchableFields.Fetch(cancellationToken).ConfigureAwait(false);
            fetchableItemsLinkCollection = new TfsRestItemsLinkCollection(result.Relations, safeVssConnection);
            await fetchableItemsLinkCollection.Fetch(cancellationToken).ConfigureAwait(false);
            versionControlLinkCollection = new TfsRestVersionControlLinkCollection(result.Relations, safeVssConnection);
            await versionControlLinkCollection.Fetch(cancellationToken).ConfigureAwait(false);
            fetchableRevisionCollection = new TfsRestRevisionCollection(Id, safeVssConnection);
            await fetchableRevisionCollection.Fetch(cancellationToken).ConfigureAwait(false);
            // Remote links and attachments need no server call and are built from the relations
            // already returned.
            remoteLinkCollection = new TfsRestRemoteLinkCollection(result.Relations);
            attachmentCollection = new TfsRestAttachmentCollection(result.Relations);
            commentCollection = new TfsRestCommentCollection(Id, safeVssConnection);
            await commentCollection.Fetch(cancellationToken).ConfigureAwait(false);

            TypeName = Fields["System.WorkItemType"].ToString();
            State = Fields["System.State"].ToString();
            // ToUniversalTime leaves a Utc value unchanged and shifts a Local or Unspecified one
            // by this machine's offset.
            ChangedDate = ((DateTime)Fields["System.ChangedDate"]).ToUniversalTime();

            // When the response carries no Rev, Revision keeps its earlier value, which may also
            // have been set from outside.
            if (result.Rev.HasValue)
            {
                Revision = result.Rev.Value;
            }
        }
    }
}
