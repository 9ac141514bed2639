/*
 * Synchronizes comments between a Jira issue model and a work item within a synchronization
 * context, as a void call that takes a cancellation token. The alias picks the synchronizer's own
 * SynchronizationContext over the one in System.Threading.
 */
using System.Threading;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Model;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    public interface ICommentSynchronizationService
    {
        void SynchronizeComments(JiraIssueModel jiraIssueModel, IItem workItem, SynchronizationContext context,
            CancellationToken cancellationToken);
    }
}
