/*
 * Drops a pair whose TFS work item belongs to a project other than the profile's TfsProject,
 * warning and saving the pair as a synchronization success. A pair without a work item passes.
 */
using System;
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class ReferencedWorkItem
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ReferencedWorkItem));

        private readonly SynchronizationLog synchronizationLog;
        private readonly SyncProfile syncProfile;

        public ReferencedWorkItem(SynchronizationLog synchronizationLog, SyncProfile syncProfile)
        {
            this.synchronizationLog = synchronizationLog;
            this.syncProfile = syncProfile;
        }

        public bool WorkItemInSyncedProject(IssueWorkItemPair pair)
        {
            // String.Equals here is ordinal and case-sensitive. The warning reads the issue key,
            // so a mismatched pair must carry an issue.
            if (pair.TfsWorkItem != null && !String.Equals(pair.TfsWorkItem.ProjectId, syncProfile.TfsProject))
            {
                Log.Debug("TFS work item " + pair.TfsWorkItem.Id +
                          " is not in project defined in Synchronization Profile.");
                Log.WarnFormat("Skipping synchronization of TFS work item #{0} and JIRA issue {1} because one of them is not in project defined in Synchronization Profile.",
                    pair.TfsWorkItem.Id, pair.Issue["key"].Value<string>());
                // Logged as a success so that the skipped pair does not show up as a sync error.
                synchronizationLog.SaveSynchronizationSuccess(syncProfile, pair.Issue, pair.TfsWorkItem);
                return false;
            }

            return true;
        }
    }
}
