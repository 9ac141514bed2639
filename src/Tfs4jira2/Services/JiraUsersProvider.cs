/*
 * Supplies Jira users for a synchronization profile from an in-memory cache. Every profile with
 * the same Jira URL and project shares that cache. Each public lookup first finds or creates the
 * cache under a lock on the dictionary. It then refreshes the cache under the cache's own fetching
 * lock when the cache was never filled or is ten minutes old, replacing its contents with
 * assignable users read page by page from the Jira REST API. Lookups by account id or username
 * that miss the cache fall back to a single-user request and add the result to the cache. Lookups
 * by email do not fall back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LanguageExt;
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Exceptions;
using synchronizer.Helpers;
using synchronizer.Models;
using synchronizer.Tfs4jira2.Models;

namespace synchronizer.Tfs4jira2.Services
{
    public class JiraUsersProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraUsersProvider));
        private const string ACCOUNT_TYPE_ATLASSIAN = "atlassian";
        /// <summary>
        /// Ten minutes, compared against the seconds elapsed since the cache's last fetch.
        /// </summary>
        private const int MAX_CACHE_AGE_IN_SECONDS = 10 * 60;
        // Assignable user endpoints set this as max number of users it can return per single request. Same applies to Jira Cloud edition
        private const int MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN = 1000;
        // prevents processing too many HTTP requests
        private const int MAX_NUMBER_OF_PAGES_TO_FETCH = 5;

        private readonly JsonServiceWrapper jsonServiceWrapper;
        /// <summary>
        /// A plain Dictionary guarded by a lock on itself when a cache is looked up or created.
        /// </summary>
        private readonly Dictionary<string, JiraUsersCache> jiraUsersCaches;

        public JiraUsersProvider() : this(new JsonServiceWrapper())
        {
        }

        public JiraUsersProvider(JsonServiceWrapper jsonServiceWrapper)
        {
            jiraUsersCaches = new Dictionary<string, JiraUsersCache>();
            this.jsonServiceWrapper = jsonServiceWrapper;
        }

        /// <summary>
        /// Returns the whole refreshed cache for the profile's URL and project. That is the
        /// filtered assignable users, plus any users added by single-user lookups since the last
        /// refresh.
        /// </summary>
        public IList<JiraUserInfo> GetUsersForProfile(SynchronizationProfile synchronizationProfile)
        {
            var usersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, usersCache);
            return usersCache.GetAll();
        }

        /// <summary>
        /// A missing account id is fetched directly from Jira and stored, so later lookups for it
        /// hit the cache until the next refresh clears it. The fetched user is returned wrapped as
        /// Some.
        /// </summary>
        public Option<JiraUserInfo> GetUserForProfileByAccountId(SynchronizationProfile synchronizationProfile, string accountId)
        {
            var usersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, usersCache);
            return usersCache
                .FindByAccountId(accountId)
                .IfNone(() =>
                {
                    var userInfo = FetchUserByAccountId(synchronizationProfile, accountId);
                    usersCache.AddOrUpdate(userInfo);
                    return userInfo;
                });
        }


        /// <summary>
        /// Same fallback as the account-id lookup, but on Jira Cloud the direct fetch first
        /// resolves the username to an account id.
        /// </summary>
        public virtual Option<JiraUserInfo> GetUserForProfileByUsername(SynchronizationProfile synchronizationProfile,
            string username)
        {
            var usersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, usersCache);

            return usersCache
                .FindByUsername(username)
                .IfNone(() =>
                {
                    var userInfo = FetchUserByUsername(synchronizationProfile, username);
                    usersCache.AddOrUpdate(userInfo);
                    return userInfo;
                });
        }

        /// <summary>
        /// Searches only the cached users, so an email not among them yields None without any
        /// request to Jira.
        /// </summary>
        public Option<JiraUserInfo> GetUserForProfileByEmail(SynchronizationProfile synchronizationProfile,
            string email)
        {
            var usersCache = GetUsersCacheForProfile(synchronizationProfile);
            MakeSureCacheIsUpToDate(synchronizationProfile, usersCache);
            return usersCache.FindByEmail(email);
        }

        /// <summary>
        /// The lock makes find-or-create atomic, so two threads with the same key always receive
        /// the same cache instance.
        /// </summary>
        private JiraUsersCache GetUsersCacheForProfile(SynchronizationProfile synchronizationProfile)
        {
            var groupingString = GetCacheGroupingString(synchronizationProfile);
            lock (jiraUsersCaches)
            {
                if (!jiraUsersCaches.ContainsKey(groupingString))
                {
                    jiraUsersCaches[groupingString] = new JiraUsersCache();
                }
                return jiraUsersCaches[groupingString];
            }
        }

        /// <summary>
        /// A URL with a trailing slash and one without it give the same key: the URL, a vertical
        /// bar, then the project, so such profiles share one cache.
        /// </summary>
        private string GetCacheGroupingString(SynchronizationProfile synchronizationProfile)
        {
            return synchronizationProfile.JiraUrl.TrimEndingSlash() + "|" + synchronizationProfile.JiraProject;
        }


        /// <summary>
        /// Concurrent callers for one cache wait on FetchingLock, and those that follow find the
        /// cache fresh and skip the fetch. The fetch runs before Clear, so if it throws, the old
        /// contents and LastFetchTime stay and the next call retries.
        /// </summary>
        private void MakeSureCacheIsUpToDate(SynchronizationProfile synchronizationProfile, JiraUsersCache jiraUsersCache)
        {
            lock (jiraUsersCache.FetchingLock)
            {
                if (IsCacheUpToDate(jiraUsersCache))
                    return;

                var users = FetchAssignableUsers(synchronizationProfile);
                jiraUsersCache.Clear();
                foreach (var user in users)
                {
                    jiraUsersCache.AddOrUpdate(user);
                }

                jiraUsersCache.LastFetchTime = DateTime.Now;
            }
        }

        /// <summary>
        /// A cache with no fetch time counts as stale. Example: 540 seconds since the fetch is
        /// below 600, so the cache is current; at 600 seconds or more it is refreshed.
        /// </summary>
        private bool IsCacheUpToDate(JiraUsersCache jiraUsersCache)
        {
            if (jiraUsersCache.LastFetchTime != null)
            {
                TimeSpan fromLastFetch = DateTime.Now - jiraUsersCache.LastFetchTime.Value;
                return fromLastFetch.TotalSeconds < MAX_CACHE_AGE_IN_SECONDS;
            }

            return false;
        }

        /// <summary>
        /// Reads 1000 users per request with startAt 0, 1000, 2000, 3000 and 4000. A page with
        /// fewer than 1000 entries ends the loop. The check uses the raw page size, before users
        /// are filtered out.
        /// </summary>
        private List<JiraUserInfo> FetchAssignableUsers(SynchronizationProfile synchronizationProfile)
        {
            Log.Debug($"Fetching AssignableUsers for profile '{synchronizationProfile.Name}' started");
            var startTime = DateTime.Now;

            var assignableUsers = new List<JiraUserInfo>();
            for (var i = 0; i <= MAX_NUMBER_OF_PAGES_TO_FETCH; i++)
            {
                // The <= bound lets i reach five, which ends paging after five full pages with a
                // warning, capping the read at 5000 users.
                if (i == MAX_NUMBER_OF_PAGES_TO_FETCH)
                {
                    Log.Warn("Max assignable users requests limit reached. Contact support@vendor.example with this log included.");
                    break;
                }

                var url = GetAssignableUsersEndpointUrl(synchronizationProfile, i * MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN);
                var jAssignables = (JContainer)jsonServiceWrapper.GetJson(url, synchronizationProfile.JiraUser, synchronizationProfile.JiraPassword);

                foreach (var jEntry in jAssignables)
                {
                    var userInfo = JiraUserInfoFactory.FromJObject((JObject)jEntry);
                    if (ShouldAddUserToAssignables(userInfo, synchronizationProfile))
                    {
                        assignableUsers.Add(userInfo);
                    }
                }

                if (jAssignables.Count < MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN)
                {
                    break;
                }
            }

            var endTime = DateTime.Now;
            var timeTookInSeconds = (endTime - startTime).TotalSeconds;
            Log.Debug($"Fetching AssignableUsers for profile '{synchronizationProfile.Name}' end, took: {timeTookInSeconds}s");
            return assignableUsers;
        }


        /// <summary>
        /// On Jira Server every user is kept. On Jira Cloud a user is kept when its account type
        /// equals the atlassian constant ignoring case, or when it has no account type.
        /// </summary>
        private bool ShouldAddUserToAssignables(JiraUserInfo jiraUserInfo, SynchronizationProfile synchronizationProfile)
        {
            // For Jira cloud only Jira users can be assignees (We had problem with atlaskit users previously)
            return !synchronizationProfile.JiraIsCloud || jiraUserInfo.AccountType.Match(
                accountType => string.Equals(accountType, ACCOUNT_TYPE_ATLASSIAN, StringComparison.OrdinalIgnoreCase),
                () => true
            );
        }

        /// <summary>
        /// On Cloud this costs two requests: one maps the username to an account id, and one reads
        /// the user by that id.
        /// </summary>
        private JiraUserInfo FetchUserByUsername(SynchronizationProfile synchronizationProfile, string username)
        {
            string url;
            if (synchronizationProfile.JiraIsCloud)
            {
                string accountId = FetchAccountIdByUsername(synchronizationProfile, username);
                url = $"{synchronizationProfile.JiraUrl}/rest/api/latest/user?accountId={accountId}";
            }
            else
            {
                url = $"{synchronizationProfile.JiraUrl}/rest/api/latest/user?username={username}";
            }

            var json = jsonServiceWrapper.GetJson(url, synchronizationProfile.JiraUser, synchronizationProfile.JiraPassword);
            if (json["name"] == null)
            {
                // on premise does not return username in any user endpoints
                json["name"] = username;
            }

            return JiraUserInfoFactory.FromJObject((JObject)json);
        }

        private JiraUserInfo FetchUserByAccountId(SynchronizationProfile synchronizationProfile, string accountId)
        {
            string url = $"{synchronizationProfile.JiraUrl}/rest/api/latest/user?accountId={accountId}";
            return JiraUserInfoFactory.FromJObject((JObject)jsonServiceWrapper.GetJson(url, synchronizationProfile.JiraUser, synchronizationProfile.JiraPassword));
        }

        /// <summary>
        /// Compares each entry's username to the given one, case-sensitively. It returns the first
        /// match's accountId, which is null if that entry lacks one. With no match it throws
        /// HttpNotFoundException, which propagates out of GetUserForProfileByUsername.
        /// </summary>
        private string FetchAccountIdByUsername(SynchronizationProfile synchronizationProfile, string username)
        {
            var url = $"{synchronizationProfile.JiraUrl}/rest/api/latest/user/bulk/migration?username={username}";
            var jsonArray = (JContainer)jsonServiceWrapper.GetJson(url, synchronizationProfile.JiraUser, synchronizationProfile.JiraPassword);
            foreach (var jsonToken in jsonArray)
            {
                if (string.Equals(jsonToken["username"]?.Value<string>(), username))
                {
                    return jsonToken["accountId"]?.Value<string>();
                }
            }

            throw new HttpNotFoundException($"Could not find accountId for user named \"{username}\"." +
                " Specified user does not exist or you do not have required permissions");
        }

        /// <summary>
        /// The trailing parameter carries the current tick count, so the URL differs on every call
        /// even for the same page.
        /// </summary>
        private string GetAssignableUsersEndpointUrl(SynchronizationProfile synchronizationProfile, int startAt)
        {
            return $"{synchronizationProfile.JiraUrl}/rest/api/latest/user/assignable/search?" +
                   $"project={synchronizationProfile.JiraProject}" +
                   $"&maxResults={MAX_NUMBER_OF_USERS_JIRA_CAN_RETURN}" +
                   $"&startAt={startAt}&_={DateTime.Now.Ticks}";
        }
    }
}
