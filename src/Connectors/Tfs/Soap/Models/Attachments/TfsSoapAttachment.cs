/*
 * Adapts a SOAP client attachment to IAttachment, copying its name, length and URI once at
 * construction; both constructors end with ShouldBeCreated false.
 */
using System;
using synchronizer.Connectors.Generic.Models.Attachments;
using AttachmentClient = Microsoft.TeamFoundation.WorkItemTracking.Client.Attachment;
using AttachmentProxy = Microsoft.TeamFoundation.WorkItemTracking.Proxy.Attachment;

namespace synchronizer.Connectors.Tfs.Soap.Models.Attachments
{
    public class TfsSoapAttachment : IAttachment
    {
        public AttachmentClient Attachment { get; }
        public string Name { get; }
        public long SizeInBytes { get; }
        public Uri Url { get; }
        public bool ShouldBeCreated { get; }

        public TfsSoapAttachment(AttachmentClient attachment)
        {
            if (attachment == null)
            {
                throw new ArgumentNullException(nameof(attachment));
            }

            Attachment = attachment;
            Name = attachment.Name;
            SizeInBytes = attachment.Length;
            Url = attachment.Uri;
            ShouldBeCreated = false;
        }

        /// <summary>
        /// Wraps a new client Attachment built from a local file path, then runs the main
        /// constructor on it.
        /// </summary>
        public TfsSoapAttachment(string path) : this(new AttachmentClient(path))
        {
        }
    }
}
