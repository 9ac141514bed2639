/*
 * Presents a SOAP work item's attachments as IAttachment values, keeping a wrapped list alongside
 * the work item's own AttachmentCollection so that additions reach both. Enumeration reads only
 * the wrapped list.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Generic.Models.Attachments;
using AttachmentClient = Microsoft.TeamFoundation.WorkItemTracking.Client.Attachment;
using AttachmentProxy = Microsoft.TeamFoundation.WorkItemTracking.Proxy.Attachment;

namespace synchronizer.Connectors.Tfs.Soap.Models.Attachments
{
    public class TfsSoapAttachmentCollection : IAttachmentCollection
    {
        private readonly AttachmentCollection workItemAttachments;
        private readonly IList<IAttachment> attachmentCollection;

        public TfsSoapAttachmentCollection(AttachmentCollection workItemAttachments)
        {
            // A null collection yields an empty, enumeration-only view, and Add needs the non-null
            // branch.
            if (workItemAttachments == null)
            {
                attachmentCollection = new List<IAttachment>();
            }
            else
            {
                this.workItemAttachments = workItemAttachments;
                // Each client attachment is wrapped once here, and this list is not rebuilt when
                // the work item's collection changes through other paths.
                attachmentCollection =
                    workItemAttachments
                        .Cast<AttachmentClient>()
                        .Map(attachment => new TfsSoapAttachment(attachment))
                        .Cast<IAttachment>()
                        .ToList();
            }
        }

        public void Add(IAttachment attachment)
        {
            attachmentCollection.Add(attachment);
            // The cast means Add accepts only TfsSoapAttachment instances, and the wrapped client
            // Attachment is what the work item receives.
            workItemAttachments.Add(((TfsSoapAttachment) attachment).Attachment);
        }

        public IEnumerator<IAttachment> GetEnumerator() => attachmentCollection.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
