/*
 * Reports which remote link direction a synchronization profile is set to, as one of four fixed
 * profile-configuration actions. MappingModeChanged reads the profile's two remote-link flags and
 * sends exactly one event.
 */
using log4net;
using Unity;
using synchronizer.Client;
using synchronizer.Connectors.Tfs;
using synchronizer.Domain;
using synchronizer.Helpers;

namespace synchronizer.Services.Analytics
{
    public class RemoteLinksAnalyticsService
    {
        [Dependency]
        public IGoogleAnalyticsClient AnalyticsClient { get; set; }

        private const string JIRA_TO_TFS = "mapping : remote links : jira to tfs";
        private const string TFS_TO_JIRA = "mapping : remote links : tfs to jira";
        private const string DISABLED = "mapping : remote links : disabled";
        private const string BOTH = "mapping : remote links : both ways";

        public void MappingModeChanged(SynchronizationProfile syncProfile)
        {
            // The both-directions case is checked first. Otherwise the single flag that is set
            // picks the direction, and with neither flag set the mapping is reported as disabled.
            if (syncProfile.ShouldSynchronizeRemoteLinksToJira() && syncProfile.ShouldSynchronizeRemoteLinksToTfs())
            {
                AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, BOTH);
            }
            
            else if (syncProfile.ShouldSynchronizeRemoteLinksToJira())
            {
                // Synchronizing remote links to Jira is reported as the TFS-to-Jira direction; the
                // branch below reports links to TFS as Jira-to-TFS.
                AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, TFS_TO_JIRA);
            }
            
            else if (syncProfile.ShouldSynchronizeRemoteLinksToTfs())
            {
                AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, JIRA_TO_TFS);
            }
            
            else
            {
                AnalyticsClient.SendEvent(AnalyticsEventCategory.ProfileConfiguration, DISABLED);
            }
        }
    }
}
