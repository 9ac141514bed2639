/*
 * Synchronizes one pair of Jira issue model and work item in a given direction, asynchronously and
 * cancellably, and returns a pair of the same types.
 */
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Threading.Tasks;

namespace synchronizer.Tfs4jira2.Synchronization
{
    public interface ISynchronization
    {
        Task<Tuple<JiraIssueModel, IItem>> Synchronize(Tuple<JiraIssueModel, IItem> pairToSynchronize, SynchronizationDirection synchronizationDirection, SynchronizationContext context, System.Threading.CancellationToken cancellationToken);
    }
}
