using System.ComponentModel.DataAnnotations;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Entity Framework entity for one Jira user to TFS user pair of a user mappings
    /// configuration. The Jira user is known by username (server) or account id (cloud).
    /// </summary>
    public class UserMapping
    {
        public int Id { get; set; }

        [MaxLength(500)]
        public string JiraUsername { get; set; }

        [MaxLength(500)]
        public string JiraAccountId { get; set; }

        [MaxLength(500)]
        public string JiraDisplayName { get; set; }

        [MaxLength(500)]
        public string TfsUserDisplayName { get; set; }

        public UserMappingsConfiguration UserMappingsConfiguration { get; set; }

        public UserMapping()
        {
        }

        public UserMapping(string jiraUsername, string tfsUserDisplayName, UserMappingsConfiguration userMappingsConfiguration)
        {
            JiraUsername = jiraUsername;
            TfsUserDisplayName = tfsUserDisplayName;
            UserMappingsConfiguration = userMappingsConfiguration;
        }

        /// <summary>
        /// Copies the user fields of that mapping, not its Id or configuration, and returns this
        /// mapping.
        /// </summary>
        public UserMapping UpdateFromOtherMapping(UserMapping that)
        {
            JiraUsername = that.JiraUsername;
            JiraAccountId = that.JiraAccountId;
            JiraDisplayName = that.JiraDisplayName;
            TfsUserDisplayName = that.TfsUserDisplayName;
            return this;
        }
    }
}
