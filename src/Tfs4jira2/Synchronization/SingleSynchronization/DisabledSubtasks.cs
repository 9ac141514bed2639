/*
 * Lets a Jira issue through unless it is a subtask while the profile's subtask direction lacks the
 * FromJIRAToTFS flag; each skipped subtask is logged by key at info level.
 */
using System.Linq;
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class DisabledSubtasks
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(DisabledSubtasks));
        private readonly SyncProfile syncProfile;

        public DisabledSubtasks(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;
        }

        public bool NotASubtaskForDisabledSubtaskSync(JToken issue)
        {
            // Direction is a flag set, so the AND is zero only when the FromJIRAToTFS bit is
            // clear, whatever other bits are set.
            if (issue["fields"]["issuetype"]["subtask"].Value<bool>() &&
                (syncProfile.SubtaskSyncDirection & SubtaskSyncDirection.FromJIRAToTFS) == 0)
            {
                Log.Info($"Issue {issue["key"]} was skipped because this issue is a subtask " +
                         "and subtask synchronization from JIRA to TFS is not enabled.");
                return false;
            }

            return true;
        }
    }
}
