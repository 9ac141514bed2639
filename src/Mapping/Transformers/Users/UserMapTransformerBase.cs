/*
 * Shared base for converting a user value between Jira and TFS through a stored user mapping
 * configuration. Subclasses implement Transform and PrepareEmptyUser: they turn the source value
 * into a user string, then use IsSpecialValue and ProcessSpecialValue. An empty or '-empty-'
 * result becomes the subclass's empty user, and '-error-' raises MappingException naming the
 * source user.
 */
using System.Linq;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Repositories;

namespace synchronizer.Mapping.Transformers.Users
{
    public abstract class UserMapTransformerBase<S, V>
    {
        internal const string MISSING_MAPPING_ERROR = "Missing user mapping configuration for profile!";
        /// <summary>
        /// Format item {0} receives the source user's text.
        /// </summary>
        internal const string DEFAULT_VALUE_RAISE_ERROR = "Could not find mapping for user {0}.\n Default value is set to Raise Error. You might add mapping for that user or change default to other value.";

        private readonly string[] acceptedSpecialValues = new []{ "-empty-", "-error-" };

        protected readonly bool IsJiraCloud;
        protected readonly JiraFieldMeta JiraFieldMeta;
        protected readonly UserMappingRepository UserMappingRepository;
        protected readonly UserMappingsConfiguration UserMappingsConfiguration;

        public abstract V Transform(S sourceValue);
        protected abstract V PrepareEmptyUser();

        /// <summary>
        /// Loads the configuration by id and builds its own repository; throws MappingException
        /// when the profile has no configuration id.
        /// </summary>
        protected UserMapTransformerBase(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta)
        {
            if (!syncProfile.UserMappingsConfigurationId.HasValue)
            {
                throw new MappingException(MISSING_MAPPING_ERROR);
            }

            IsJiraCloud = syncProfile.JiraIsCloud;
            JiraFieldMeta = jiraFieldMeta;
            UserMappingRepository = new UserMappingRepository();
            UserMappingsConfiguration = new UserMappingsConfigurationRepository().GetById(syncProfile.UserMappingsConfigurationId.Value);
        }

        /// <summary>
        /// Takes the repository and configuration as given and skips the configuration id check.
        /// </summary>
        protected UserMapTransformerBase(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta, UserMappingRepository userMappingRepository, UserMappingsConfiguration userMappingsConfiguration)
        {
            IsJiraCloud = syncProfile.JiraIsCloud;
            JiraFieldMeta = jiraFieldMeta;
            UserMappingRepository = userMappingRepository;
            UserMappingsConfiguration = userMappingsConfiguration;
        }

        /// <summary>
        /// Callers check IsSpecialValue first; any input other than empty or '-empty-' reaches the
        /// throw.
        /// </summary>
        protected V ProcessSpecialValue(string userAsStringValue, string sourceUser)
        {
            if (string.IsNullOrEmpty(userAsStringValue) || "-empty-".Equals(userAsStringValue))
            {
                return PrepareEmptyUser();
            }
            // else mapping error - default value entry is set to Raise Error.
            throw new MappingException(string.Format(DEFAULT_VALUE_RAISE_ERROR, sourceUser));
        }

        protected bool IsSpecialValue(string userAsStringValue)
        {
            return string.IsNullOrEmpty(userAsStringValue) || acceptedSpecialValues.Contains(userAsStringValue);
        }
    }
}
