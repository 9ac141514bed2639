using synchronizer.Domain.Entity;
using System;

namespace synchronizer.Services.Analytics
{
    /// <summary>
    /// Send events related to Realtime Notifications API.
    /// </summary>
    public interface IRealtimeSynchronizationAnalyticsService
    {
        /// <summary>
        /// To be called at the beginning of the reqest for updating Jira Issue.
        /// </summary>
        void SendSynchronizationStartedEventWithVersionsData(SyncProfile syncProfile);

        /// <summary>
        /// To be called at the end of each synchonization regardless of the direction.
        /// (Modile microservice only)
        /// </summary>
        void SendSynchronizationStoppedEvent(TimeSpan duration);

        /// <summary>
        /// To be called when Jira Issue is created.
        /// </summary>
        void IssueCreatedEvent();

        /// <summary>
        /// To be called when Jira Issue is updated.
        /// </summary>
        void IssueUpdatedEvent();

        /// <summary>
        /// To be called when TFS work item is created.
        /// </summary>
        void WorkItemCreatedEvent();

        /// <summary>
        /// To be called when TFS work item is updated.
        /// </summary>
        void WorkItemUpdatedEvent();
    }
}
