/*
 * Represents a run of similar log events as one entry: a grouping key, level, message, earliest
 * and latest timestamps, and a count of merged events. A bunch is built either from a single
 * log4net event, with a count of 1, or from a stored entity. MergeWith folds another bunch into
 * this one when IsSimilarTo finds equal keys.
 */
using log4net.Core;
using synchronizer.Domain.Entity;
using synchronizer.Extensions;
using System;

namespace synchronizer.Tfs4jira2.Models
{
    public class LoggingEventsBunch
    {
        public string GroupingString { get; }
        public Level LogLevel { get; }
        public string Message { get; }
        public DateTime FirstOccurenceTime { get; private set; }
        public DateTime LastOccurenceTime { get; private set; }
        public int MergedEventsCount { get; private set; }

        public LoggingEventsBunch(LoggingEvent loggingEvent, string message)
        {
            GroupingString = GetGroupingStringFromLoggingEvent(loggingEvent);
            LogLevel = loggingEvent.Level;
            Message = message;
            FirstOccurenceTime = loggingEvent.TimeStamp;
            LastOccurenceTime = loggingEvent.TimeStamp;
            MergedEventsCount = 1;
        }

        public LoggingEventsBunch(LoggingEventEntity loggingEvent)
        {
            GroupingString = loggingEvent.GroupingString;
            Message = loggingEvent.Message;
            FirstOccurenceTime = loggingEvent.FirstOccurenceTime;
            LastOccurenceTime = loggingEvent.LastOccurenceTime;
            MergedEventsCount = loggingEvent.MergedEventsCount;
            LogLevel = loggingEvent.Level;
        }

        public bool IsSimilarTo(LoggingEventsBunch otherLoggingEventsBunch)
        {
            // Compares only the grouping keys, ordinally and case-sensitively; level, message and
            // times are ignored.
            return GroupingString.Equals(otherLoggingEventsBunch.GroupingString);
        }

        /// <summary>
        /// Changes and returns this instance: keeps the earlier first time and the later last time,
        /// and adds the counts. Example: 10:00–10:05 with 2 events merged with 09:58–10:01 with 3
        /// gives 09:58–10:05 with 5.
        /// </summary>
        public LoggingEventsBunch MergeWith(LoggingEventsBunch otherLoggingEventsBunch)
        {
            FirstOccurenceTime = otherLoggingEventsBunch.FirstOccurenceTime < FirstOccurenceTime
                ? otherLoggingEventsBunch.FirstOccurenceTime
                : FirstOccurenceTime;
            LastOccurenceTime = otherLoggingEventsBunch.LastOccurenceTime > LastOccurenceTime
                ? otherLoggingEventsBunch.LastOccurenceTime
                : LastOccurenceTime;
            MergedEventsCount += otherLoggingEventsBunch.MergedEventsCount;
            return this;
        }

        private string GetGroupingStringFromLoggingEvent(LoggingEvent loggingEvent)
        {
            // Joins the rendered message and the exception message with a colon; with no exception
            // the part after the colon is empty, then the result goes through RemoveDigits(800).
            return string.Format("{0}:{1}", loggingEvent.RenderedMessage, loggingEvent.ExceptionObject?.Message).RemoveDigits(800);
        }
    }
}
