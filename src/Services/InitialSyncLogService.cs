/*
 * Collects messages about items that were synchronized, skipped or failed, kept in memory per sync
 * profile GUID and only while that profile's initial sync is in progress. Callers add entries
 * through AddLog or the two generic-error helpers, and GetLogsAndClearLogList hands back
 * everything gathered so far and starts a fresh list.
 */
using System;
using System.Collections.Generic;
using synchronizer.Domain;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    public class InitialSyncLogService : IInitialSyncLogService
    {
        public enum InitialSyncLogType
        {
            Synchronized,
            Skipped,
            Error
        };

        private readonly Dictionary<Guid, List<InitialSyncLog>> _initialSyncLogs = new Dictionary<Guid, List<InitialSyncLog>>();

        /// <summary>
        /// Drops the message when no initial sync is running, so callers may log unconditionally.
        /// </summary>
        public void AddLog(SyncProfile syncProfile, InitialSyncLogType type, string message)
        {
            // Log is only stored if initial sync is in progress
            if (!syncProfile.IsInitialSyncInProgress)
            {
                return;
            }

            // Create a new log object
            var initialSyncLog = new InitialSyncLog(type, message);

            // Assign a new list if it is not created yet for a profile
            if (!_initialSyncLogs.ContainsKey(syncProfile.Guid))
            {
                _initialSyncLogs.Add(syncProfile.Guid, new List<InitialSyncLog>());
            }

            // Save the new log
            _initialSyncLogs[syncProfile.Guid].Add(initialSyncLog);
        }

        public void AddGenericErrorForIssue(SyncProfile syncProfile, string issueKey)
        {
            const string message = "Issue {0} wasn't synchronized - please refer to the error log.";
            string formattedMessage = string.Format(message, issueKey);
            AddLog(syncProfile, InitialSyncLogType.Error, formattedMessage);
        }

        public void AddGenericErrorForWorkItem(SyncProfile syncProfile, string workItemId)
        {
            const string message = "Work item #{0} wasn't synchronized - please refer to the error log.";
            string formattedMessage = string.Format(message, workItemId);
            AddLog(syncProfile, InitialSyncLogType.Error, formattedMessage);
        }

        /// <summary>
        /// Returns the accumulated list itself and puts an empty list in its place, so each entry
        /// is returned once; an unknown profile gets a new empty list and nothing is stored.
        /// </summary>
        public List<InitialSyncLog> GetLogsAndClearLogList(SyncProfile syncProfile)
        {
            if (!_initialSyncLogs.ContainsKey(syncProfile.Guid))
            {
                return new List<InitialSyncLog>();
            }

            var logList = _initialSyncLogs[syncProfile.Guid];
            _initialSyncLogs[syncProfile.Guid] = new List<InitialSyncLog>();

            return logList;
        }
    }
}
