/*
 * Collects log event bunches from any thread in a concurrent queue and hands them out as a batch.
 * GetLoggingEvents is synchronized on the instance and dequeues everything present into a list, so
 * each bunch goes to exactly one drain.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using synchronizer.Tfs4jira2.Models;

namespace synchronizer.Tfs4jira2.Services
{
    public class LoggingEventsBuffer
    {
        private readonly ConcurrentQueue<LoggingEventsBunch> loggingEventsBunchQueue = new ConcurrentQueue<LoggingEventsBunch>();

        public void AddLoggingEvent(LoggingEventsBunch loggingEventsBunch)
        {
            loggingEventsBunchQueue.Enqueue(loggingEventsBunch);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public List<LoggingEventsBunch> GetLoggingEvents()
        {
            var list = new List<LoggingEventsBunch>();

            while (loggingEventsBunchQueue.TryDequeue(out var logEventsBunch))
            {
                list.Add(logEventsBunch);
            }
            return list;
        }
    }
}
