/*
 * Forwards support events posted by the client to the analytics client, tagged "support".
 */
using synchronizer.Client;
using System.Web.Http;

namespace synchronizer.Tfs4jira2.Controllers.Api
{
    [RoutePrefix("api/profiles/notifications/support")]
    public class SupportActivityController : ApiController
    {
        private readonly IGoogleAnalyticsClient analyticsClient;

        public SupportActivityController(IGoogleAnalyticsClient analyticsClient)
        {
            this.analyticsClient = analyticsClient;
        }

        [HttpPost, Route]
        public void SendSupportEvent(SupportActivityEvent supportEvent)
        {
            // The event's text is built by SupportActivityEvent.ToString.
            analyticsClient.SendEvent("support", supportEvent.ToString());
        }
    }

    public class SupportActivityEvent
    {
        public string SupportType { get; set; }
        public string EventType { get; set; }

        public override string ToString()
        {
            // Example: SupportType "chat" and EventType "opened" give "chat : opened"; null
            // properties become empty text, giving " : ".
            return $"{this.SupportType} : {this.EventType}";
        }
    }
}
