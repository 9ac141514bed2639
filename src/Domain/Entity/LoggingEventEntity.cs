/*
 * Persists a bunch of grouped log4net events as one row: the grouping string, a count of merged
 * events, the level stored by name, and first and last occurrence stored in UTC. The unmapped
 * properties expose those times in local time. The constructor copies a LoggingEventsBunch and
 * cuts its text to the column limits. MergeWith folds a later bunch with the same row into it by
 * widening the time window and adding the counts.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using log4net.Core;
using synchronizer.Tfs4jira2.Models;
using synchronizer.Tfs4jira2.Utils;
using synchronizer.Extensions;

namespace synchronizer.Domain.Entity
{
    public class LoggingEventEntity
    {
        public int Id { get; set; }
        [MaxLength(800)]
        public string GroupingString { get; set; }
        public int MergedEventsCount { get; set; }
        public string EventLevel { get; set; }

        [MaxLength(4000)]
        public string Message { get; set; }

        public DateTime FirstOccurenceTimeUtc { get; set; }
        public DateTime LastOccurenceTimeUtc { get; set; }
        public bool IsSent { get; set; }
        public DateTime? LastSentTimeUtc { get; set; }

        /// <summary>
        /// The getter converts the stored UTC value to local time. The setter relies on
        /// ConvertTimeToUtc, which treats Local or Unspecified values as local and leaves Utc
        /// values as they are.
        /// </summary>
        [NotMapped]
        public DateTime FirstOccurenceTime
        {
            get => TimeZoneInfo.ConvertTimeFromUtc(FirstOccurenceTimeUtc, TimeZoneInfo.Local);
            set => FirstOccurenceTimeUtc = TimeZoneInfo.ConvertTimeToUtc(value);
        }

        [NotMapped]
        public DateTime LastOccurenceTime
        {
            get => TimeZoneInfo.ConvertTimeFromUtc(LastOccurenceTimeUtc, TimeZoneInfo.Local);
            set => LastOccurenceTimeUtc = TimeZoneInfo.ConvertTimeToUtc(value);
        }

        [NotMapped]
        public Level Level
        {
            // The level is kept only as its name string, so the column is plain text and the Level
            // object is rebuilt on each read.
            get => LoggingEventLevel.GetLevelByName(EventLevel);
            set => EventLevel = value.Name;
        }

        public LoggingEventEntity()
        {
        }

        public LoggingEventEntity(LoggingEventsBunch loggingEventsBunch)
        {
            // The cuts to 800 and 4000 characters match the MaxLength limits on GroupingString and
            // Message.
            GroupingString = loggingEventsBunch.GroupingString.Truncate(800);
            Level = loggingEventsBunch.LogLevel;
            Message = loggingEventsBunch.Message.Truncate(4000);
            FirstOccurenceTime = loggingEventsBunch.FirstOccurenceTime;
            LastOccurenceTime = loggingEventsBunch.LastOccurenceTime;

            MergedEventsCount = loggingEventsBunch.MergedEventsCount;
        }

        /// <summary>
        /// Example: a row spanning 10:00–10:05 with count 3, merged with a bunch spanning
        /// 09:58–10:02 with count 2, becomes 09:58–10:05 with count 5. IsSent and LastSentTimeUtc
        /// are left untouched.
        /// </summary>
        public void MergeWith(LoggingEventsBunch loggingEventsBunch)
        {
            if (loggingEventsBunch.FirstOccurenceTime < FirstOccurenceTime)
            {
                FirstOccurenceTime = loggingEventsBunch.FirstOccurenceTime;
            }
            if (loggingEventsBunch.LastOccurenceTime > LastOccurenceTime)
            {
                LastOccurenceTime = loggingEventsBunch.LastOccurenceTime;
            }
            MergedEventsCount += loggingEventsBunch.MergedEventsCount;
        }
    }
}
