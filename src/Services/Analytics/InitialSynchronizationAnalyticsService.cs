/*
 * Reports the start and end of an initial synchronization run to the analytics client under the
 * synchronization category. The end methods differ only in the reason text they build, such as
 * "Initial synchronization stopped : by user". Each passes that text, with a direction label, to
 * SendEvents, which sends a counted event and then a timing event. Errors go through
 * AnalyticsSynchronizationErrorType, which turns the exception into a fixed label. The client
 * comes from Unity property injection, so it must be set before any method is called.
 */
using System;
using log4net;
using Unity;
using synchronizer.Client;
using synchronizer.Domain.Entity;

namespace synchronizer.Services.Analytics
{
    public class InitialSynchronizationAnalyticsService : IInitialSynchronizationAnalyticsService
    {
        private const string MessagePrefixStopped = "Initial synchronization stopped";
        private const string MessageStarted = "Initial synchronization started";
        private const string MessageDirection = "initial synchronization direction";
        private const string MessageReasonByUser = "by user";
        private const string MessageReasonInvalidLicense = "invalid license";
        private const string MessageReasonErrorsLimitReached = "errors limit reached";
        private const string MessageReasonSuccess = "successful";
        private const string MessageReasonEvaluationLicenseLimit = "evaluation license limit";

        /// <summary>
        /// The client is filled by property injection and stays null if the object is built outside
        /// the container; any send would then throw.
        /// </summary>
        [Dependency]
        public IGoogleAnalyticsClient AnalyticsClient { get; set; }

        public void SendSynchronizationStartedEvent(SynchronizationDirection direction)
        {
            // The label reads, for example, "initial synchronization direction : JIRA to TFS". No
            // count or timing is sent at start.
            AnalyticsClient.SendEvent(AnalyticsEventCategory.Synchronisation, MessageStarted, FormatMessage(FormatSyncDirection(direction), MessageDirection));
        }

        public void SendSynchronizationStoppedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
        {
            // For example, stopping a TfsToJira run sends the action "Initial synchronization
            // stopped : by user" with the label "initial synchronization direction : TFS to JIRA".
            SendEvents(FormatMessage(MessageReasonByUser, MessagePrefixStopped), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
        }

        public void SendSynchronizationInvalidLicenseEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
        {
            SendEvents(FormatMessage(MessageReasonInvalidLicense, MessagePrefixStopped), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
        }

        public void SendSynchronizationLimitReachedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
        {
            SendEvents(FormatMessage(MessageReasonErrorsLimitReached, MessagePrefixStopped), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
        }

        public void SendSynchronizationSuccessEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
        {
            SendEvents(FormatMessage(MessageReasonSuccess, MessagePrefixStopped), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
        }

        public void SendSynchronizationEvaluationLicenseLimitEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues)
        {
            SendEvents(FormatMessage(MessageReasonEvaluationLicenseLimit, MessagePrefixStopped), FormatMessage(FormatSyncDirection(direction), MessageDirection), duration, numOfIssues);
        }

        /// <summary>
        /// Sends the same action and label twice. The first is an event whose value is numOfIssues;
        /// the second is a timing event that carries the duration. The two can be lined up in
        /// reports by action.
        /// </summary>
        private void SendEvents(string message, string direction, TimeSpan duration, int numOfIssues)
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.Synchronisation, message, direction, numOfIssues);
            AnalyticsClient.SendTimingEvent(AnalyticsEventCategory.Synchronisation, message, duration, direction);
        }

        /// <summary>
        /// The action here is the error label itself, such as "synchronization error : bad
        /// gateway", not a stopped message. No duration or count goes with it.
        /// </summary>
        public void SendSynchronizationErrorEvent(Exception exception, SynchronizationDirection direction)
        {
            var message = AnalyticsSynchronizationErrorType.GetErrorTypeName(exception);
            SendErrorEvent(message, FormatMessage(FormatSyncDirection(direction), MessageDirection));
        }

        private void SendErrorEvent(string message, string direction)
        {
            AnalyticsClient.SendEvent(AnalyticsEventCategory.Synchronisation, message, direction);
        }

        /// <summary>
        /// Builds "prefix : message" with the prefix as the second parameter. So FormatMessage("by
        /// user", MessagePrefixStopped) yields "Initial synchronization stopped : by user".
        /// </summary>
        private static string FormatMessage(string message, string prefix = MessagePrefixStopped)
        {
            return $"{prefix} : {message}";
        }

        /// <summary>
        /// Any value other than the two mapped directions is reported as "Unknown" rather than
        /// throwing.
        /// </summary>
        private static string FormatSyncDirection(SynchronizationDirection direction)
        {
            switch (direction)
            {
                case SynchronizationDirection.JiraToTfs:
                    return "JIRA to TFS";
                case SynchronizationDirection.TfsToJira:
                    return "TFS to JIRA";
                default:
                    return "Unknown";
            }
        }
    }
}
