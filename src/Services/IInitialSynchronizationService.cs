/*
 * Runs an initial synchronization for a context, stops one by GUID, and records Jira read-only
 * statuses for a GUID, all as synchronous calls.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using synchronizer.Tfs4jira2.Synchronization;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    public interface IInitialSynchronizationService
    {
        void InitialSynchronize(SynchronizationContext context, CancellationToken cancellationToken);
        /// <summary>
        /// Takes the GUID as a string, whereas SetJiraReadOnlyStatuses takes a Guid value.
        /// </summary>
        void StopInitialSync(string guid);
        void SetJiraReadOnlyStatuses(Guid guid, List<string> statuses);
    }
}
