/*
 * Maps a Jira user field value to a TFS user display name. An empty Jira value yields the
 * configuration's default TFS display name. Otherwise the Jira user id is read from the field's
 * compound attribute and looked up by account id on Jira Cloud or by username elsewhere, falling
 * back to the default when no mapping exists. The resulting string then passes through the base
 * special-value handling, where an empty result becomes string.Empty.
 */
using LanguageExt;
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Repositories;
using synchronizer.Tfs4jira2.Synchronization;

namespace synchronizer.Mapping.Transformers.Users
{
    public class UserMapTransformerFromJiraToTfs : UserMapTransformerBase<JiraValue, string>
    {
        public UserMapTransformerFromJiraToTfs(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta) : base(syncProfile, jiraFieldMeta)
        {
        }

        internal UserMapTransformerFromJiraToTfs(SynchronizationProfile syncProfile, JiraFieldMeta jiraFieldMeta, UserMappingRepository userMappingRepository, UserMappingsConfiguration userMappingsConfiguration) : base(syncProfile, jiraFieldMeta, userMappingRepository, userMappingsConfiguration)
        {
        }

        public override string Transform(JiraValue jiraUserValue)
        {
            string userAsString = TransformJiraUserToTfsUser(jiraUserValue);

            if (IsSpecialValue(userAsString))
            {
                return ProcessSpecialValue(userAsString, jiraUserValue.ToString());
            }

            return userAsString;
        }

        protected override string PrepareEmptyUser()
        {
            return string.Empty;
        }

        private string TransformJiraUserToTfsUser(JiraValue jiraUserValue)
        {
            return IsEmptyUser(jiraUserValue.Value)
                ? FindDefaultUser()
                : FindUserInMappingConfiguration(jiraUserValue);
        }

        private bool IsEmptyUser(JToken userToken)
        {
            // A JSON null or an empty-string token prints as empty text and counts as no user.
            return string.IsNullOrEmpty(userToken.ToString());
        }

        private string FindUserInMappingConfiguration(JiraValue jiraUserValue)
        {
            // Example: with compound attribute name 'name', the value {"name":"u1"} gives
            // jiraUserId u1.
            string jiraUserId = jiraUserValue.Value[JiraFieldMeta.CompoundValueAttributeName].Value<string>();
            return FindUserMappingForJiraUser(jiraUserId)
                .Some(userMap => userMap.TfsUserDisplayName)
                .None(FindDefaultUser);
        }

        private Option<UserMapping> FindUserMappingForJiraUser(string jiraUserId)
        {
            return IsJiraCloud
                ? UserMappingRepository.GetByJiraAccountId(UserMappingsConfiguration.Id, jiraUserId)
                : UserMappingRepository.GetByJiraUsername(UserMappingsConfiguration.Id, jiraUserId);
        }

        private string FindDefaultUser()
        {
            // A missing default becomes empty text, which Transform then turns into the empty
            // user.
            return UserMappingsConfiguration.DefaultTfsUserDisplayName ?? string.Empty;
        }
    }
}
