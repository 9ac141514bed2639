using System;
using synchronizer.Domain.Entity;

namespace synchronizer.Services.Analytics
{
    /// <summary>
    /// Send events from bulk synchronization.
    /// </summary>
    public interface IInitialSynchronizationAnalyticsService
    {
        /// <summary>
        /// To be called at the start of the synchronization. 
        /// </summary>
        /// <param name="direction"></param>
        void SendSynchronizationStartedEvent(SynchronizationDirection direction);

        /// <summary>
        /// To be called at the end of the cycle EXCEPT these ones:
        /// license expired, synchronization limit exceeded (SynchronizationLimitReached)
        /// event is fired.
        /// </summary>
        void SendSynchronizationStoppedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);

        /// <summary>
        /// To be called if for some reason it's impossible to get license,
        /// and the synchronization is going to stop.
        /// </summary>
        void SendSynchronizationInvalidLicenseEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);

        /// <summary>
        /// To be called when user reaches bulk synchronization limit set in settings.
        /// </summary>
        void SendSynchronizationLimitReachedEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);

        /// <summary>
        /// To be called at the end of the cycle when everything is fine.
        /// </summary>
        void SendSynchronizationSuccessEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);

        /// <summary>
        /// To be called when user reaches Evaluation license limit (10 wrokitems).
        /// </summary>
        void SendSynchronizationEvaluationLicenseLimitEvent(TimeSpan duration, SynchronizationDirection direction, int numOfIssues);

        /// <summary>
        /// To be called inside GenericException handler.
        /// </summary>
        void SendSynchronizationErrorEvent(Exception exception, SynchronizationDirection direction);
    }
}
