/*
 * Holds a TFS work item's attachments: those read from its relations at construction, plus any
 * added later.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Generic.Models.Attachments;

namespace synchronizer.Connectors.Tfs.Rest.Models.Attachments
{
    public class TfsRestAttachmentCollection: IAttachmentCollection
    {
        private readonly IList<IAttachment> attachmentCollection;
        private const string RELATION_TYPE = "AttachedFile";

        public TfsRestAttachmentCollection()
        {
            attachmentCollection = new List<IAttachment>();
        }

        public TfsRestAttachmentCollection(IEnumerable<WorkItemRelation> relations)
        {
            // A null relation list gives an empty collection instead of failing.
            if (relations == null)
            {
                attachmentCollection = new List<IAttachment>();
            }
            else
            {
                // Only relations of type AttachedFile, compared case-sensitively, become
                // attachments. The result is copied into a list, so later changes to the source
                // sequence are not seen.
                attachmentCollection = relations.Where(IsAttachment)
                    .Select(relation => new TfsRestAttachment(relation))
                    .Cast<IAttachment>()
                    .ToList();
            }
        }

        /// <summary>
        /// Appends the attachment as is, with no type filter or duplicate check, so new attachments
        /// come after those read from relations.
        /// </summary>
        public void Add(IAttachment attachment)
        {
            attachmentCollection.Add(attachment);
        }

        private bool IsAttachment(WorkItemRelation relation)
        {
            return RELATION_TYPE.Equals(relation.Rel);
        }
        
        #region IEnumerable
        public IEnumerator<IAttachment> GetEnumerator()
        {
            return attachmentCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
