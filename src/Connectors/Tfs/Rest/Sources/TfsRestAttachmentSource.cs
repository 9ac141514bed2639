/*
 * Uploads a local file to the server as a work item attachment and records the returned attachment
 * on the item. PostAttachment first reads the file's name and length from disk, then streams the
 * file through the shared WorkItemTrackingHttpClient while blocking on the result. It finally adds
 * a TfsRestAttachment, built from the local name and size plus the server's URL, to the item's
 * AttachmentCollection.
 */
using System;
using System.Threading;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Connectors.Tfs.Models.Attachments;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using synchronizer.Connectors.Tfs.Rest.Models.Attachments;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using IO = System.IO;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Connectors.Tfs.Rest.Sources
{
    public class TfsRestAttachmentSource : IAttachmentSource
    {
        /// <summary>
        /// Fixed attachment size limit in bytes, exposed unchanged through AttachmentFileSizeLimit.
        /// </summary>
        private const long MAX_ATTACHMENT_SIZE_LIMIT = 61440000;

        private readonly WorkItemTrackingHttpClient workItemHttpClient;

        public long AttachmentFileSizeLimit => MAX_ATTACHMENT_SIZE_LIMIT;

        public TfsRestAttachmentSource(WorkItemTrackingHttpClient workItemHttpClient)
        {
            if (workItemHttpClient == null)
            {
                throw new ArgumentNullException(nameof(workItemHttpClient));
            }

            this.workItemHttpClient = workItemHttpClient;
        }

        public void PostAttachment(string filePath, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            // FileInfo.Length throws FileNotFoundException here if the path does not exist, before
            // any upload starts.
            var tfsAttachmentCreateInfo = CreateTfsAttachmentCreationInfo(filePath);

            using (var file = new IO.StreamReader(tfsAttachmentCreateInfo.Path))
            {
                using (var fileStream = file.BaseStream)
                {
                    // Blocking on Result makes the upload synchronous, so a failed or cancelled
                    // request surfaces as an AggregateException. workItem.ProjectId must be a GUID
                    // string, or the Guid constructor throws FormatException before the request is
                    // sent.
                    var postedTfsRestAttachment = workItemHttpClient
                        .CreateAttachmentAsync(fileStream,
                            new Guid(workItem.ProjectId),
                            tfsAttachmentCreateInfo.Name,
                            cancellationToken: cancellationToken)
                        .Result;

                    workItem.AttachmentCollection.Add(
                        new TfsRestAttachment(
                            tfsAttachmentCreateInfo.Name,
                            tfsAttachmentCreateInfo.SizeInBytes,
                            postedTfsRestAttachment.Url));
                }
            }
        }

        private TfsAttachmentCreationInfo CreateTfsAttachmentCreationInfo(string filePath)
        {
            var fileInfo = new IO.FileInfo(filePath);
            return new TfsAttachmentCreationInfo(filePath, fileInfo.Name, fileInfo.Length);
        }
    }
}
