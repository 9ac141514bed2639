using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Entity Framework entity for the user mappings of a sync profile: the Jira and TFS users
    /// used when a user has no mapping (or one of the special values "-empty-" / "-error-").
    /// The mappings themselves are UserMapping rows pointing here.
    /// </summary>
    public class UserMappingsConfiguration
    {
        private const string RaiseErrorSpecialValue = "-error-";
        private static readonly string[] SpecialValues = { "-empty-", RaiseErrorSpecialValue };

        public int Id { get; set; }

        [MaxLength(500)]
        public string Name { get; set; }

        [MaxLength(2000)]
        public string JiraUrl { get; set; }

        [MaxLength(2000)]
        public string TfsUrl { get; set; }

        [MaxLength(500)]
        public string DefaultJiraUsername { get; set; }

        [MaxLength(500)]
        public string DefaultJiraAccountId { get; set; }

        [MaxLength(500)]
        public string DefaultJiraDisplayName { get; set; }

        [MaxLength(500)]
        public string DefaultTfsUserDisplayName { get; set; }

        public UserMappingsConfiguration()
        {
        }

        /// <summary>
        /// A configuration for the profile's Jira and TFS; both defaults raise an error until set.
        /// </summary>
        public UserMappingsConfiguration(SyncProfile syncProfile)
        {
            Name = syncProfile.Name;
            JiraUrl = syncProfile.JiraUrl;
            TfsUrl = syncProfile.TfsUrl;
            DefaultJiraUsername = RaiseErrorSpecialValue;
            DefaultTfsUserDisplayName = RaiseErrorSpecialValue;
        }

        /// <summary>
        /// The Jira default is one of the special values rather than a user.
        /// </summary>
        [NotMapped]
        public bool IsJiraDefaultTheSpecialValue => System.Array.IndexOf(SpecialValues, DefaultJiraUsername) >= 0;

        public void AssignToAllJiraDefaultsSameValue(string value)
        {
            DefaultJiraUsername = value;
            DefaultJiraAccountId = value;
            DefaultJiraDisplayName = value;
        }

        /// <summary>
        /// A special default is enriched until all Jira defaults hold it; a user default is
        /// enriched while the identifier the Jira flavour needs (account id on cloud, display name
        /// on server) is missing.
        /// </summary>
        public bool RequiresJiraDefaultsEnriching(SynchronizationProfile synchronizationProfile)
        {
            if (IsJiraDefaultTheSpecialValue)
            {
                return DefaultJiraAccountId != DefaultJiraUsername || DefaultJiraDisplayName != DefaultJiraUsername;
            }
            return synchronizationProfile.JiraIsCloud
                ? string.IsNullOrEmpty(DefaultJiraAccountId)
                : string.IsNullOrEmpty(DefaultJiraDisplayName);
        }

        /// <summary>
        /// Copies every setting of that configuration except its Id.
        /// </summary>
        public void UpdateWithOtherConfiguration(UserMappingsConfiguration that)
        {
            Name = that.Name;
            JiraUrl = that.JiraUrl;
            TfsUrl = that.TfsUrl;
            DefaultJiraUsername = that.DefaultJiraUsername;
            DefaultJiraAccountId = that.DefaultJiraAccountId;
            DefaultJiraDisplayName = that.DefaultJiraDisplayName;
            DefaultTfsUserDisplayName = that.DefaultTfsUserDisplayName;
        }
    }
}
