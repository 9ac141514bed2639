/*
 * Turns the items that SynchronizationService reports as marked for forced synchronization into
 * IssueWorkItemPairs flagged as forced. It uses the context and Jira service supplied at
 * construction. The service is queried when a method is called, but each pair is built lazily as
 * the sequence is enumerated, so enumerating the result twice builds the pairs twice.
 */
using synchronizer.Services;
using synchronizer.Tfs4jira2.Synchronization.Service;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class ForcedSynchronization
    {
        private readonly SynchronizationService synchronizationService;
        private readonly SynchronizationContext context;
        private readonly IJiraService jiraService;

        public ForcedSynchronization(SynchronizationService synchronizationService,
                                     SynchronizationContext context,
                                     IJiraService jiraService)
        {
            this.synchronizationService = synchronizationService;
            this.context = context;
            this.jiraService = jiraService;
        }

        /// <returns>IssueWorkItemPairs for issues marked for forced synchronization</returns>
        public IEnumerable<IssueWorkItemPair> GetIssuesMarkedForForcedSynchronization(CancellationToken cancellationToken)
        {
            return synchronizationService.GetIssuesMarkedForForcedSynchronization(context)
                .Select(issue => new IssueWorkItemPair(context, issue, jiraService, true, cancellationToken));
        }

        /// <summary>
        /// Same pattern as the issue-based method, but starts from TFS work items; here the
        /// cancellation token is also passed to the service query.
        /// </summary>
        public IEnumerable<IssueWorkItemPair> GetWorkItemsMarkedForForcedSynchronization(CancellationToken cancellationToken)
        {
            return synchronizationService.GetWorkItemsMarkedForForcedSynchronization(context, cancellationToken)
                .Select(wi => new IssueWorkItemPair(context, wi, jiraService, true, cancellationToken));
        }
    }
}
