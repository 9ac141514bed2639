/*
 * Holds hierarchy synchronization settings as a data contract whose DataMember properties are
 * serialized. It can also be built from a synchronization profile.
 */
using System.Runtime.Serialization;

namespace synchronizer.Tfs4jira2.Models
{
    [DataContract]
    public class HierarchyConfiguration
    {
        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public bool UseEpicLinks { get; set; }

        [DataMember]
        public int JiraLinkId { get; set; }

        [DataMember]
        public bool JiraLinkIsInverted { get; set; }

        [DataMember]
        public string JiraLinkTitle { get; set; }

        public HierarchyConfiguration() { }

        /// <summary>
        /// Copies four settings from the profile; JiraLinkTitle is not set here and stays null.
        /// </summary>
        public HierarchyConfiguration(Domain.SynchronizationProfile synchronizationProfile)
        {
            JiraLinkId = synchronizationProfile.HierarchyJiraLinkType;
            JiraLinkIsInverted = synchronizationProfile.HierarchyJiraLinkIsInverted;
            Enabled = synchronizationProfile.HierarchySyncIsOn;
            UseEpicLinks = synchronizationProfile.HierarchyUseEpicLinks;
        }
    }
}
