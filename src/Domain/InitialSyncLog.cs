/*
 * Pairs a log message with its InitialSyncLogService type; NotMapped keeps Entity Framework from
 * mapping it to a table.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using synchronizer.Services;

namespace synchronizer.Domain
{
    [NotMapped]
    public class InitialSyncLog
    {
        public InitialSyncLogService.InitialSyncLogType Type { get; set; }

        public string Message { get; set; }

        public InitialSyncLog(InitialSyncLogService.InitialSyncLogType type, string message)
        {
            Message = message;
            Type = type;
        }
    }
}
