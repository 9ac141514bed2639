/*
 * Two queries fetch the newest Synchronization or SynchronizationError row for one issue key and
 * work item id inside one profile. Two logging helpers then print the stored dates, revision and
 * direction of what was found, and they handle a null result. The queries run in the database
 * through Entity Framework. The logging helpers do nothing unless debug logging is on.
 */
using System.Data.Entity;
using System.Linq;
using log4net;
using synchronizer.Domain.Entity;

namespace synchronizer.Extensions
{
    /// <summary>
    /// Reads and logs the stored result of the last synchronization of an issue / work item pair.
    /// </summary>
    public static class SynchronizationLookupExtensions
    {
        /// <summary>
        /// The newest stored synchronization of the pair in the profile, or null.
        /// </summary>
        public static Synchronization LastSynchronization(this DbSet<Synchronization> synchronizations,
            SyncProfile syncProfile, string issueKey, string workItemId)
        {
            // The Guid is read once into a local, so the query compares against a plain Guid
            // value.
            var profileGuid = syncProfile.Guid;
            // Here "newest" means the highest identity Id, not the latest TimestampUtc.
            // FirstOrDefault returns null when the pair has no row in this profile.
            return synchronizations
                .Where(sync => sync.IssueKey == issueKey && sync.WorkItemId == workItemId && sync.SyncProfile.Guid == profileGuid)
                .OrderByDescending(sync => sync.Id)
                .FirstOrDefault();
        }

        /// <summary>
        /// The newest stored synchronization error of the pair in the profile, or null.
        /// </summary>
        public static SynchronizationError LastSynchronizationError(this DbSet<SynchronizationError> synchronizationErrors,
            SyncProfile syncProfile, string issueKey, string workItemId)
        {
            var profileGuid = syncProfile.Guid;
            return synchronizationErrors
                .Where(error => error.JiraIssueKey == issueKey && error.TfsWorkItemId == workItemId && error.SyncProfile.Guid == profileGuid)
                .OrderByDescending(error => error.Id)
                .FirstOrDefault();
        }

        public static void DebugLastSynchronization(this ILog log, Synchronization lastSynchronization)
        {
            // Returns before any interpolated string is built when debug output is off.
            if (!log.IsDebugEnabled)
            {
                return;
            }
            if (lastSynchronization == null)
            {
                log.Debug("lastSynchronization = null");
                return;
            }
            // The round-trip "o" format keeps fractional seconds and the DateTime kind, so update
            // dates that are close together stay distinguishable in the log.
            log.Debug($"lastSynchronization.JiraIssueUpdateDate = {lastSynchronization.JiraIssueUpdateDate:o}");
            log.Debug($"lastSynchronization.TfsWorkItemRevision = {lastSynchronization.TfsWorkItemRevision}");
        }

        public static void DebugLastSynchronizationError(this ILog log, SynchronizationError lastSynchronizationError)
        {
            if (!log.IsDebugEnabled)
            {
                return;
            }
            if (lastSynchronizationError == null)
            {
                log.Debug("lastSynchronizationError = null");
                return;
            }
            // Logs the same fields as for a synchronization, plus SynchronizationDirection, which
            // Synchronization rows do not have.
            log.Debug($"lastSynchronizationError.JiraIssueUpdateDate = {lastSynchronizationError.JiraIssueUpdateDate:o}");
            log.Debug($"lastSynchronizationError.TfsWorkItemRevision = {lastSynchronizationError.TfsWorkItemRevision}");
            log.Debug($"lastSynchronizationError.SynchronizationDirection = {lastSynchronizationError.SynchronizationDirection}");
        }
    }
}
