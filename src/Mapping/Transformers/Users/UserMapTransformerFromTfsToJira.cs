/*
 * Maps a TFS user value to a Jira user JSON object that holds the Jira account id on Jira Cloud or
 * the username elsewhere. Empty input takes the configuration's default Jira user. An IdentityRef
 * is looked up in the mapping table first as 'DisplayName <UniqueName>' and then as the bare
 * display name, and any other value by its text. A found mapping without an account id on Jira
 * Cloud raises MappingException, while a missing mapping falls back to the default. The result
 * passes through the base special-value handling before being wrapped in an object under the
 * field's compound attribute.
 */
using LanguageExt;
using log4net;
using Microsoft.VisualStudio.Services.WebApi;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Repositories;

namespace synchronizer.Mapping.Transformers.Users
{
    public class UserMapTransformerFromTfsToJira : UserMapTransformerBase<object, JToken>
    {
        /// <summary>
        /// Format item {0} receives the mapping's TFS display name.
        /// </summary>
        internal const string MIGRATION_ERROR = "Migration error for tfs user {0}, please reconfigure user mapping. For more details visit: https://docs.vendor.example/display/TFS4JIRA/GDPR+changes+in+Jira+Cloud+REST+Api";

        public UserMapTransformerFromTfsToJira(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta) : base(syncProfile, jiraFieldMeta)
        {
        }

        internal UserMapTransformerFromTfsToJira(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta, UserMappingRepository userMappingRepository, UserMappingsConfiguration userMappingsConfiguration) : base(syncProfile, jiraFieldMeta, userMappingRepository, userMappingsConfiguration)
        {
        }

        public override JToken Transform(object tfsValue)
        {
            string userAsString = TransformTfsUserToJiraUser(tfsValue);

            if (IsSpecialValue(userAsString))
            {
                return ProcessSpecialValue(userAsString, tfsValue);
            }

            return CreateUserJToken(userAsString);
        }

        protected override JToken PrepareEmptyUser()
        {
            // Example: with compound attribute name 'name' the empty user is {"name": null}.
            return new JObject { [JiraFieldMeta.CompoundValueAttributeName] = null };
        }

        private string TransformTfsUserToJiraUser(object tfsValue)
        {
            return IsEmptyUser(tfsValue)
                ? FindDefaultUserInConfig()
                : FindUserInMappingConfiguration(tfsValue);
        }

        private bool IsEmptyUser(object tfsUser)
        {
            return tfsUser == null || string.IsNullOrEmpty(tfsUser.ToString());
        }

        private string FindUserInMappingConfiguration(object tfsValue)
        {
            // The default is computed up front but used only when no mapping is found.
            string foundJiraUserId = FindDefaultUserInConfig();

            Option<UserMapping> foundUserMapping;
            var identityRef = tfsValue as IdentityRef;
            if (IsAzureCloudUserObject(identityRef))
            {
                foundUserMapping = UserMappingRepository.GetByTfsDisplayName(UserMappingsConfiguration.Id, $"{identityRef.DisplayName} <{identityRef.UniqueName}>");
                // The second lookup runs only when the first found nothing, so mappings stored
                // under either form match.
                if (IsUserStoredInMappingWithoutUniqueName(foundUserMapping))
                    foundUserMapping = UserMappingRepository.GetByTfsDisplayName(UserMappingsConfiguration.Id, $"{identityRef.DisplayName}");
            }
            else
            {
                foundUserMapping = UserMappingRepository.GetByTfsDisplayName(UserMappingsConfiguration.Id, tfsValue.ToString());
            }

            // This check runs before the id is chosen, so on Jira Cloud a mapping without an
            // account id fails instead of falling back to the default.
            foundUserMapping.IfSome(userMapping => AssertAccountIdExistsForCloudUser(userMapping));
            return foundUserMapping
                .Some(um => IsJiraCloud ? um.JiraAccountId : um.JiraUsername)
                .None(foundJiraUserId);
        }

        private void AssertAccountIdExistsForCloudUser(UserMapping userMapping)
        {
            if (IsJiraCloud && string.IsNullOrEmpty(userMapping.JiraAccountId))
            {
                throw new MappingException(string.Format(MIGRATION_ERROR, userMapping.TfsUserDisplayName));
            }
        }

        private string FindDefaultUserInConfig()
        {
            return IsJiraCloud
                ? UserMappingsConfiguration.DefaultJiraAccountId
                : UserMappingsConfiguration.DefaultJiraUsername;
        }

        private JToken CreateUserJToken(string userAsString)
        {
            return new JObject { [JiraFieldMeta.CompoundValueAttributeName] = userAsString };
        }

        /// <summary>
        /// Overload taking the raw TFS value; Transform's call binds here because tfsValue is an
        /// object. It builds the same 'DisplayName &lt;UniqueName&gt;' text for an IdentityRef so
        /// the error names that user.
        /// </summary>
        private JToken ProcessSpecialValue(string userAsStringValue, object tfsValue)
        {
            var userIdentityRef = tfsValue as IdentityRef;
            var tfsDisplayName = userIdentityRef != null ? $"{userIdentityRef.DisplayName} <{userIdentityRef.UniqueName}>" : tfsValue?.ToString();
            return base.ProcessSpecialValue(userAsStringValue, tfsDisplayName);
        }

        private static bool IsUserStoredInMappingWithoutUniqueName(Option<UserMapping> foundUserMapping)
        {
            // Any empty result of the first lookup is treated as a mapping stored under the bare
            // display name.
            return foundUserMapping.IsNone;
        }

        private static bool IsAzureCloudUserObject(IdentityRef identityRef)
        {
            return identityRef != null;
        }
    }
}
