/*
 * Drops a pair whose Jira issue lives outside the profile's JiraProject, logging a warning and
 * saving the pair as a synchronization success rather than an error. A pair without an issue
 * passes.
 */
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class ReferencedIssue
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ReferencedIssue));

        private readonly SynchronizationLog synchronizationLog;
        private readonly SyncProfile syncProfile;

        public ReferencedIssue(SynchronizationLog synchronizationLog, SyncProfile syncProfile)
        {
            this.synchronizationLog = synchronizationLog;
            this.syncProfile = syncProfile;
        }

        public bool IssueInSyncedProject(IssueWorkItemPair pair)
        {
            // Project keys compare ordinally. The warning below reads TfsWorkItem.Id, so a
            // mismatched pair must have a work item.
            if (pair.Issue != null && pair.Issue["fields"]["project"]["key"].Value<string>() != syncProfile.JiraProject)
            {
                Log.Debug("JIRA issue " + pair.Issue["key"].Value<string>() +
                          " is not in project defined in Synchronization Profile.");
                Log.WarnFormat("Skipping synchronization of TFS work item #{0} and JIRA issue {1} because one of them is not in project defined in Synchronization Profile.",
                    pair.TfsWorkItem.Id, pair.Issue["key"].Value<string>());

                // Saving a success records the pair as handled even though nothing was copied.
                synchronizationLog.SaveSynchronizationSuccess(syncProfile, pair.Issue, pair.TfsWorkItem);
                return false;
            }

            return true;
        }
    }
}
