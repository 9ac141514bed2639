/*
 * Posts a local file as an attachment to a SOAP work item and reports the server's attachment size
 * limit.
 */
using System;
using System.Threading;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.WebApi;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Connectors.Tfs.Soap.Models.Attachments;
using synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapAttachmentSource : IAttachmentSource
    {
        private readonly WorkItemStore workItemStore;
        /// <summary>
        /// Read through the work item store's client service on every access rather than stored
        /// here.
        /// </summary>
        public long AttachmentFileSizeLimit => workItemStore.ClientService.MaxAttachmentSize;

        public TfsSoapAttachmentSource(WorkItemStore workItemStore)
        {
            if (workItemStore == null)
            {
                throw new ArgumentNullException(nameof(workItemStore));
            }
            this.workItemStore = workItemStore;
        }

        public void PostAttachment(string filePath, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var tfsAttachment = new TfsSoapAttachment(filePath);
            // The attachment reaches the server only when the whole item is saved. That save goes
            // through the connector's items sink taken from the context, not through the store
            // held here, and its result is waited for before returning.
            workItem.AttachmentCollection.Add(tfsAttachment);
            context.TfsConnector.GetItemsSink().Save(workItem, cancellationToken).SyncResult();
        }
    }
}
