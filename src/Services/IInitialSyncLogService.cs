/*
 * Collects initial-sync log entries per sync profile, including generic errors for an issue key or
 * a work item id, and hands them back as a list.
 */
using System.Collections.Generic;
using synchronizer.Domain;
using synchronizer.Domain.Entity;

namespace synchronizer.Services
{
    public interface IInitialSyncLogService
    {
        void AddLog(SyncProfile syncProfile, InitialSyncLogService.InitialSyncLogType type, string message);
        void AddGenericErrorForIssue(SyncProfile syncProfile, string issueKey);
        void AddGenericErrorForWorkItem(SyncProfile syncProfile, string workItemId);
        /// <summary>
        /// The parameter is named syncProfileGuid, but its type is the whole SyncProfile.
        /// </summary>
        List<InitialSyncLog> GetLogsAndClearLogList(SyncProfile syncProfileGuid);
    }
}
