/*
 * Lists stored logging events and deletes them one at a time or in bulk, reporting each delete to
 * the mail-notification analytics service.
 */
using System.Collections.Generic;
using System.Web.Http;
using log4net;
using synchronizer.Domain.Entity;
using synchronizer.Services.Analytics;
using synchronizer.Tfs4jira2.Repositories;

namespace synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/profiles/notifications/loggingEvents")]
    public class LoggingEventsController : ApiController
    {
        private readonly LoggingEventRepository repository;
        private readonly MailNotificationsAnalyticsService mailNotificationsAnalyticsService;

        public LoggingEventsController(LoggingEventRepository loggingEventRepository, 
            MailNotificationsAnalyticsService mailNotificationsAnalyticsService)
        {
            this.repository = loggingEventRepository;
            this.mailNotificationsAnalyticsService = mailNotificationsAnalyticsService;
        }

        [HttpGet, Route]
        public IEnumerable<LoggingEventEntity> Get()
        {
            return repository.GetLoggingEventEntities();
        }

        /// <summary>
        /// Bulk removal takes the ids in the POST body; one LoggingEventsRemovedMany event is sent
        /// per request, whatever the array's length.
        /// </summary>
        [HttpPost, Route("remove")]
        public void Delete([FromBody] int[] loggingEventsIds)
        {
            repository.DeleteLoggingEvents(loggingEventsIds);
            // Sent after the repository call, so a delete that throws sends no event.
            mailNotificationsAnalyticsService.LoggingEventsRemovedMany();
        }

        /// <summary>
        /// Single removal uses HTTP DELETE with the id in the route and reports
        /// LoggingEventsRemovedOne.
        /// </summary>
        [HttpDelete, Route("{loggingEventId}")]
        public void Delete(int loggingEventId)
        {
            repository.DeleteLoggingEvent(loggingEventId);
            mailNotificationsAnalyticsService.LoggingEventsRemovedOne();
        }
    }
}
