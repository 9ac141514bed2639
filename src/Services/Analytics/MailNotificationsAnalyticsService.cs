/*
 * Sends profile-configuration analytics events for the mail notification settings: saving,
 * updating, deleting and testing the SMTP setup, and removing logging events. Each action is a
 * colon-separated path that starts with "Mail notifications", and no label or value is attached.
 * Unlike the other analytics services here, this one receives the client through its constructor
 * rather than by property injection.
 */
using log4net;
using synchronizer.Client;

namespace synchronizer.Services.Analytics
{
    public class MailNotificationsAnalyticsService
    {
        private readonly IGoogleAnalyticsClient analyticsClient;

        private const string MAIL_NOTIFICATIONS_PREFIX = "Mail notifications";

        private const string SMTP_CONFIGURATION_PREFIX = "SMTP configuration";

        private const string SEND_TEST_MAIL_PREFIX = "Send test mail";

        private const string LOGGING_EVENTS_PREFIX = "Logging Events";

        public MailNotificationsAnalyticsService(IGoogleAnalyticsClient analyticsClient)
        {
            this.analyticsClient = analyticsClient;
        }

        /// <summary>
        /// Both flags go into the action. For example, isNew true and isEnabled false gives "Mail
        /// notifications : SMTP configuration : Saved : Disabled", while isNew false gives
        /// "Updated" instead of "Saved".
        /// </summary>
        public void SmtpConfigurationSaved(bool isNew, bool isEnabled)
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration,
                $"{MAIL_NOTIFICATIONS_PREFIX} : {SMTP_CONFIGURATION_PREFIX}" + $" : {(isNew ? "Saved" : "Updated")}" +  $" : {(isEnabled ? "Enabled" : "Disabled")}");
        }

        public void SmtpConfigurationDeleted()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{MAIL_NOTIFICATIONS_PREFIX} : {SMTP_CONFIGURATION_PREFIX} : Deleted");
        }

        /// <summary>
        /// Success and failure of a test mail share the "Send test mail" segment and differ only in
        /// the final word.
        /// </summary>
        public void SmtpConfigurationTestSuccess()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{MAIL_NOTIFICATIONS_PREFIX} : {SEND_TEST_MAIL_PREFIX} : Success");
        }

        public void SmtpConfigurationTestFailed()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{MAIL_NOTIFICATIONS_PREFIX} : {SEND_TEST_MAIL_PREFIX} : Failed");
        }

        /// <summary>
        /// Single and bulk removals are reported as separate actions, "Removed one" and "Removed
        /// many".
        /// </summary>
        public void LoggingEventsRemovedOne()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{MAIL_NOTIFICATIONS_PREFIX} : {LOGGING_EVENTS_PREFIX} : Removed one");
        }

        public void LoggingEventsRemovedMany()
        {
            analyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, $"{MAIL_NOTIFICATIONS_PREFIX} : {LOGGING_EVENTS_PREFIX} : Removed many");
        }
    }
}
