/*
 * Stores grouped logging events in the database and reads them back, each call opening and
 * disposing its own `SynchronizerDbContext`. Events are matched by their `GroupingString`: saving
 * merges a bunch into an existing row with the same string or inserts a new row. Unsent rows are
 * read back as `LoggingEventsBunch` objects, and after sending they are flagged by the same
 * `GroupingString` lookup. Rows can be removed by a single id or by a set of ids.
 */
using System.Collections.Generic;
using System.Linq;
using synchronizer.Db;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Models;

namespace synchronizer.Tfs4jira2.Repositories
{
    public class LoggingEventRepository
    {
        public IEnumerable<LoggingEventEntity> GetLoggingEventEntities()
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                // The rows are materialized before the context is disposed so the caller can
                // enumerate them afterwards.
                return dbContext.LoggingEvents.ToList();
            }
        }

        public List<LoggingEventsBunch> GetNotYetSentLoggingEvents()
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                // The first `ToList` runs the query in the database; the wrapping into
                // `LoggingEventsBunch` then happens in memory, because Entity Framework cannot
                // translate a constructor call with arguments into SQL.
                return dbContext.LoggingEvents.Where(loggingEvent => !loggingEvent.IsSent).ToList()
                    .Select(loggingEvent => new LoggingEventsBunch(loggingEvent))
                    .ToList();
            }
        }

        /// <summary>
        /// This method finds equal <see cref="LoggingEventsBunch"/> by the <see cref="LoggingEventsBunch.GroupingString"/> in the persisted storage and merge new events to them.
        /// If it cannot find any equal <see cref="LoggingEventEntity"/>, then it creates new one.
        /// The method is necessary to avoid duplicates of the same <see cref="LoggingEventEntity"/> entity in the persisted storage.
        /// </summary>
        /// <param name="events"></param>
        public void MergeAndSaveEvents(IEnumerable<LoggingEventsBunch> events)
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                var loggingEventEntities = dbContext.LoggingEvents;

                foreach (var loggingEventsBunch in events)
                {
                    // Each bunch causes its own database lookup, and only the first row with an
                    // equal `GroupingString` is merged into.
                    var loggingEvent = loggingEventEntities.FirstOrDefault(
                        logEvent => logEvent.GroupingString.Equals(loggingEventsBunch.GroupingString)
                    );

                    if (loggingEvent != null)
                    {
                        loggingEvent.MergeWith(loggingEventsBunch);
                    }
                    else
                    {
                        dbContext.LoggingEvents.Add( new LoggingEventEntity(loggingEventsBunch));
                    }
                }

                // A single `SaveChanges` writes all merges and inserts of this call together.
                dbContext.SaveChanges();
            }
        }

        /// <summary>
        /// Loops through all events and find first matching <see cref="LoggingEventsBunch"/>. Later mark it in persisted storage as sent.
        /// </summary>
        /// <param name="events"></param>
        public void MarkLoggingEventsAsSent(IEnumerable<LoggingEventsBunch> events)
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                var loggingEventsEntities = dbContext.LoggingEvents;

                foreach (var loggingEventsBunch in events)
                {
                    // Bunches whose `GroupingString` has no stored row are silently ignored.
                    var loggingEventEntity = loggingEventsEntities.FirstOrDefault(
                        logEvent => logEvent.GroupingString.Equals(loggingEventsBunch.GroupingString)
                    );

                    if (loggingEventEntity != null)
                    {
                        loggingEventEntity.IsSent = true;
                        // The send time is recorded in UTC on each matched row.
                        loggingEventEntity.LastSentTimeUtc = System.DateTime.UtcNow;
                    }
                }

                dbContext.SaveChanges();
            }
        }

        public void DeleteLoggingEvent( int loggingEventId )
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                LoggingEventEntity event4Delete = dbContext.LoggingEvents.FirstOrDefault(logEvent => logEvent.Id == loggingEventId);

                // An unknown id is a no-op, and nothing is saved.
                if (event4Delete != null)
                {
                    dbContext.LoggingEvents.Remove(event4Delete);
                    dbContext.SaveChanges();
                }
            }
        }

        public void DeleteLoggingEvents(IEnumerable<int> loggingEventsIds)
        {
            using (SynchronizerDbContext dbContext = DbContextProvider.GetContext())
            {
                // The `Contains` call becomes an `IN` list in SQL; an empty id set removes
                // nothing.
                IQueryable<LoggingEventEntity> event4Delete =
                    dbContext.LoggingEvents.Where(entity => loggingEventsIds.Contains(entity.Id));

                dbContext.LoggingEvents.RemoveRange(event4Delete);
                dbContext.SaveChanges();
            }
        }
    }
}
