using System;
using LanguageExt;
using log4net;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Models;
using synchronizer.Tfs4jira2.Services;

namespace synchronizer.Tfs4jira2.Migrations.UserMappings
{
    /// <summary>
    /// Fills in the Jira details of a user mapping from the profile's Jira users: account id and
    /// display name on Jira Cloud, display name on Jira Server.
    /// </summary>
    public class UserMappingEnricher
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(UserMappingEnricher));

        private readonly JiraUsersProvider jiraUsersProvider;

        public UserMappingEnricher(JiraUsersProvider jiraUsersProvider)
        {
            this.jiraUsersProvider = jiraUsersProvider;
        }

        /// <summary>
        /// Returns a copy with the same Id; the given mapping is not changed. A user Jira does not
        /// know (or a failed lookup) leaves the copy as it was.
        /// </summary>
        public UserMapping Enrich(SynchronizationProfile synchronizationProfile, UserMapping userMapping)
        {
            var enriched = new UserMapping { Id = userMapping.Id }.UpdateFromOtherMapping(userMapping);
            try
            {
                FindJiraUser(synchronizationProfile, userMapping).IfSome(jiraUser =>
                {
                    jiraUser.UserName.IfSome(userName => enriched.JiraUsername = userName);
                    jiraUser.DisplayName.IfSome(displayName => enriched.JiraDisplayName = displayName);
                    if (synchronizationProfile.JiraIsCloud)
                    {
                        jiraUser.AccountId.IfSome(accountId => enriched.JiraAccountId = accountId);
                    }
                });
            }
            catch (Exception e)
            {
                Log.Warn($"Could not find Jira user of mapping {userMapping.JiraUsername ?? userMapping.JiraAccountId}: {e.Message}");
                Log.Debug(e.Message, e);
            }
            return enriched;
        }

        private Option<JiraUserInfo> FindJiraUser(SynchronizationProfile synchronizationProfile, UserMapping userMapping)
        {
            if (synchronizationProfile.JiraIsCloud && !string.IsNullOrEmpty(userMapping.JiraAccountId))
            {
                return jiraUsersProvider.GetUserForProfileByAccountId(synchronizationProfile, userMapping.JiraAccountId);
            }
            if (!string.IsNullOrEmpty(userMapping.JiraUsername))
            {
                return jiraUsersProvider.GetUserForProfileByUsername(synchronizationProfile, userMapping.JiraUsername);
            }
            return Option<JiraUserInfo>.None;
        }
    }
}
