/*
 * Uploads a file from a local path as an attachment to an item and exposes a file size limit for
 * attachments. The SynchronizationContext alias picks the synchronizer's own type over the one in
 * System.Threading.
 */
using System.Threading;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Connectors.Generic.Sources
{
    public interface IAttachmentSource
    {
        long AttachmentFileSizeLimit { get; }

        /// <summary>
        /// Unlike the sink methods, this call returns void rather than a task, yet it still takes a
        /// cancellation token.
        /// </summary>
        void PostAttachment(string filePath, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);
    }

}
