/*
 * Copies attachments between one Jira issue and its paired TFS work item, in whichever directions
 * the synchronization profile enables, by passing both directions to an attachment synchronization
 * service that the constructor creates itself. The pair comes back as a new tuple holding the same
 * issue model and work item, so later synchronization steps see any changes the service made to
 * them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Services.Attachments;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class AttachmentsSynchronization : ISynchronization
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AttachmentsSynchronization));

        /// <summary>
        /// Size limit handed only to the copy toward TFS; the copy toward Jira gets no limit.
        /// </summary>
        private readonly long tfsFileSizeLimit;
        private readonly IAttachmentSynchronizationService attachmentSynchronizationService;

        public AttachmentsSynchronization(long tfsFileSizeLimit)
        {
            this.tfsFileSizeLimit = tfsFileSizeLimit;
            attachmentSynchronizationService = new AttachmentSynchronizationService();
        }

        public Task<Tuple<JiraIssueModel, IItem>> Synchronize(Tuple<JiraIssueModel, IItem> pairToSynchronize, SynchronizationDirection synchronizationDirection, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var workItem = pairToSynchronize.Item2;
            var issueModel = pairToSynchronize.Item1;
            Log.Debug($"Attachments synchronization between Jira issue {issueModel} and TFS work item #{workItem.Id}");

            // The direction argument is not consulted here; the two profile flags are checked
            // independently, so one call can copy attachments both ways, with Jira first.
            if (context.SynchronizationProfile.ShouldSynchronizeAttachmentsToJira())
            {
                attachmentSynchronizationService.SynchronizeAttachmentsToJira(issueModel, workItem, context, cancellationToken);
            }

            if (context.SynchronizationProfile.ShouldSynchronizeAttachmentsToTfs())
            {
                attachmentSynchronizationService.SynchronizeAttachmentsToTfs(issueModel, workItem, context, tfsFileSizeLimit, cancellationToken);
            }

            return Task.FromResult(new Tuple<JiraIssueModel, IItem>(issueModel, workItem));
        }

    }
}
