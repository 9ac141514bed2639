/*
 * Presents the comments of a work item by wrapping each revision of an IRevisionCollection in a
 * TfsComment. Only revisions whose comment text is non-empty are kept. The base
 * TfsCommentCollection reads them through the overridden Comments property.
 */
using System.Collections.Generic;
using System.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Tfs4jira2.Utils;

namespace synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapCommentsCollection : TfsCommentCollection
    {
        private readonly IRevisionCollection revisionCollection;

        /// <summary>
        /// Evaluated on each read, so revisions are wrapped again every time and none of them are
        /// cached.
        /// </summary>
        protected override IEnumerable<Comment> Comments => this.revisionCollection
            .Select(revision => new TfsComment(revision))
            .Where(revision => !revision.Text.IsNullOrEmpty());

        public TfsSoapCommentsCollection()
        {
        }

        public TfsSoapCommentsCollection(IRevisionCollection revisionCollection)
        {
            this.revisionCollection = revisionCollection;
        }
    }
}
