/*
 * Reports realtime synchronization runs of a profile. At the start it sends an event tagged with
 * product versions. At the end it sends timing events for the whole run and for the average time
 * per synchronized item. Between the two, each Issue or WorkItem Created/Updated call adds one to
 * an instance counter, which the stop method divides by. The counter is not guarded by a lock, so
 * concurrent runs on one instance would share it.
 */
using System;
using System.Collections.Generic;
using log4net;
using Unity;
using synchronizer.Client;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Services.DiscoverVersion;

namespace synchronizer.Services.Analytics
{
    public class RealtimeSynchronizationAnalyticsService : IRealtimeSynchronizationAnalyticsService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(RealtimeSynchronizationAnalyticsService));

        private const string MessageRealtimeSynchronizationStopped = "realtime synchronization stopped";
        private const string MessageRealtimeSynchronizationStarted = "realtime synchronization started";
        private const string MessageProfileSynchronizationTime = "sync profile synchronization time";
        private const string MessageAverageSynchronizationTimePerPair = "average synchronization time per items pair";

        /// <summary>
        /// These are the keys under which the discovered version strings are sent as additional
        /// data with the start event.
        /// </summary>
        const string TFS4JIRA_VERSION_DIMENSION = "cd1";
        const string JIRA_VERSION_DIMENSION = "cd2";
        const string TFS_VERSION_DIMENSION = "cd3";

        [Dependency]
        public IGoogleAnalyticsClient AnalyticsClient { get; set; }
  
        /// <summary>
        /// Counts created or updated issues and work items since the last start or stop; both reset
        /// it to zero.
        /// </summary>
        int itemsUpdatedCount;

        public void SendSynchronizationStartedEventWithVersionsData(SyncProfile syncProfile)
        {
            Dictionary<string, string> additionalData = PrepareVersionsData(syncProfile);

            AnalyticsClient.SendEvent(AnalyticsEventCategory.Synchronisation, MessageRealtimeSynchronizationStarted, additionalData);

            // Reset after the event is sent, so any count left from a run that was never stopped
            // is dropped.
            itemsUpdatedCount = 0;
        }

        /// <summary>
        /// The tool's own version is always added. The TFS and Jira versions are added only when
        /// discovery returns a Right value, so the dictionary holds one to three entries.
        /// </summary>
        private Dictionary<string, string> PrepareVersionsData(SyncProfile syncProfile)
        {
            Dictionary<string, string> additionalData = new Dictionary<string, string>();

            VersionDiscover versionDiscover = new VersionDiscover(syncProfile, new VersionSaver(syncProfile));

            SoftwareVersion tfs4JiraVersion = versionDiscover.Tfs4JiraVersion();

            additionalData.Add(TFS4JIRA_VERSION_DIMENSION, tfs4JiraVersion.Version);

            versionDiscover.TfsVersion().IfRight(version => additionalData.Add(TFS_VERSION_DIMENSION, version.Version));

            versionDiscover.JiraVersion().IfRight(version => additionalData.Add(JIRA_VERSION_DIMENSION, version.Version));

            return additionalData;
        }

        public void SendSynchronizationStoppedEvent(TimeSpan duration)
        {
            Log.DebugFormat("Synchronization of profile took: {0}s; Items updated count: {1}", duration.TotalSeconds, itemsUpdatedCount);

            AnalyticsClient.SendTimingEvent(AnalyticsEventCategory.Synchronisation, $"{MessageRealtimeSynchronizationStopped} : {MessageProfileSynchronizationTime}", duration);

            // Skips the division when nothing was updated; in that case only the total run time is
            // sent.
            if (itemsUpdatedCount>0)
            {
                // For example, a 12-second run that updated 4 items sends an average of 3000 ms
                // per item.
                AnalyticsClient.SendTimingEvent(AnalyticsEventCategory.Synchronisation, $"{MessageRealtimeSynchronizationStopped} : {MessageAverageSynchronizationTimePerPair}", TimeSpan.FromMilliseconds(duration.TotalMilliseconds / itemsUpdatedCount));
            }

            itemsUpdatedCount = 0;
        }

        public void IssueCreatedEvent()
        {
            itemsUpdatedCount++;
        }

        public void IssueUpdatedEvent()
        {
            itemsUpdatedCount++;
        }

        public void WorkItemCreatedEvent()
        {
            itemsUpdatedCount++;
        }

        public void WorkItemUpdatedEvent()
        {
            itemsUpdatedCount++;
        }
    }
}
