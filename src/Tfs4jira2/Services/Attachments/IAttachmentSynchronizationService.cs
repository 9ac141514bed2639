/*
 * Synchronizes attachments between a Jira issue model and a work item in either direction, and
 * both calls take the synchronization context and a CancellationToken. Only the call toward TFS
 * takes an attachment size limit, given as a long.
 */
using synchronizer.Connectors.Generic.Models;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Model;
using System.Threading;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Tfs4jira2.Services.Attachments
{
    public interface IAttachmentSynchronizationService
    {
        void SynchronizeAttachmentsToJira(JiraIssueModel issueModel, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken);

        void SynchronizeAttachmentsToTfs(JiraIssueModel issueModel, IItem workItem, SynchronizationContext context, long attachmentSizeLimit, CancellationToken cancellationToken);
    }
}
