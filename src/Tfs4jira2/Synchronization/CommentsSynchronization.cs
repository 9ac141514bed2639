/*
 * Passes one Jira issue and TFS work item pair to an injected comment synchronization service and
 * hands the same tuple instance back as an already completed task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public class CommentsSynchronization : ISynchronization
    {
        private readonly ICommentSynchronizationService commentSynchronizationService;

        public CommentsSynchronization(ICommentSynchronizationService commentSynchronizationService)
        {
            this.commentSynchronizationService = commentSynchronizationService;
        }

        public Task<Tuple<JiraIssueModel, IItem>> Synchronize(Tuple<JiraIssueModel, IItem> pairToSynchronize, SynchronizationDirection synchronizationDirection, SynchronizationContext context, CancellationToken cancellationToken)
        {
            // The direction argument is not passed on; the service receives only the two items,
            // the context and the cancellation token.
            commentSynchronizationService.SynchronizeComments(pairToSynchronize.Item1, pairToSynchronize.Item2, context, cancellationToken);
            return Task.FromResult(pairToSynchronize);
        }
    }
}
