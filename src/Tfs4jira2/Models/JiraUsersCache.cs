/*
 * Keeps Jira user records in memory, indexed by account id, username and email, plus a list in
 * insertion order. Every read and write of these collections takes collectionsAccessLock, so a
 * lookup never runs between steps of another update. AddOrUpdate finds the existing entry by
 * account id or, failing that, by username. It removes that entry from every index and then
 * indexes the new record under each key it has. FetchingLock is exposed to callers but never taken
 * inside the class, and LastFetchTime is reset to null by Clear.
 */
using LanguageExt;
using Microsoft.VisualStudio.Services.Common;
using synchronizer.Models;
using synchronizer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Tfs4jira2.Models
{
    public class JiraUsersCache
    {
        /// <summary>
        /// Each cached entry appears here once; the three dictionaries map their keys to these same
        /// instances.
        /// </summary>
        private readonly List<CachedObject<JiraUserInfo>> usersList;
        private readonly Dictionary<string, CachedObject<JiraUserInfo>> usersByAccountId;
        private readonly Dictionary<string, CachedObject<JiraUserInfo>> usersByUsername;
        private readonly Dictionary<string, CachedObject<JiraUserInfo>> usersByEmail;

        public DateTime? LastFetchTime = null;

        public int Count { 
            get { return usersList.Count; }
        }

        private readonly object collectionsAccessLock = new object();
        public readonly object FetchingLock = new object();

        public JiraUsersCache()
        {
            this.usersList = new List<CachedObject<JiraUserInfo>>();
            this.usersByAccountId = new Dictionary<string, CachedObject<JiraUserInfo>>();
            this.usersByUsername = new Dictionary<string, CachedObject<JiraUserInfo>>();
            this.usersByEmail = new Dictionary<string, CachedObject<JiraUserInfo>>();
        }

        public List<JiraUserInfo> GetAll()
        {
            // Returns a new list, so callers can enumerate it after the lock is released without
            // seeing later changes.
            lock (collectionsAccessLock) { return usersList.Select(cachedJiraUserInfo => cachedJiraUserInfo.Value).ToList(); }
        }

        public Option<JiraUserInfo> FindByAccountId(string accountId)
        {
            // Null keys are rejected before locking. An unknown key gives a null user, which the
            // Option conversion turns into None.
            if (accountId == null) { throw new ArgumentNullException($"{nameof(accountId)} argumment cannot be null"); }
            // Reads under the lock, so a lookup cannot run during AddOrUpdate or Clear.
            lock (collectionsAccessLock) { return usersByAccountId.GetValueOrDefault(accountId)?.Value; }
        }

        public Option<JiraUserInfo> FindByUsername(string username)
        {
            if (username == null) { throw new ArgumentNullException($"{nameof(username)} argumment cannot be null"); }
            lock (collectionsAccessLock) { return usersByUsername.GetValueOrDefault(username)?.Value; }
        }

        public Option<JiraUserInfo> FindByEmail(string email)
        {
            if (email == null) { throw new ArgumentNullException($"{nameof(email)} argumment cannot be null"); }
            lock (collectionsAccessLock) { return usersByEmail.GetValueOrDefault(email)?.Value; }
        }

        public void AddOrUpdate(JiraUserInfo jiraUserInfo)
        {
            Option<string> accountIdOption = jiraUserInfo.AccountId;
            Option<string> usernameOption = jiraUserInfo.UserName;

            // At least one of these keys is required because only they are used to find the entry
            // being replaced; email is never used to match.
            if (accountIdOption.IsNone && usernameOption.IsNone) { throw new Exception("JiraUserInfo requires either accountId or username"); }

            var cachedUser = new CachedObject<JiraUserInfo>(jiraUserInfo);

            lock (collectionsAccessLock)
            {
                // Lookup, removal and insertion share one lock, so no reader sees the user missing
                // in between. Example: an update with the same account id but a new email drops
                // the old email key before the new one is added.
                GetCachedObject(accountIdOption, usernameOption).IfSome(existingItem =>
                {
                    RemoveExistingItem(existingItem);
                });
                AddNewItem(cachedUser);
            }
        }

        public void Clear()
        {
            lock (collectionsAccessLock)
            {
                usersList.Clear();
                usersByAccountId.Clear();
                usersByUsername.Clear();
                usersByEmail.Clear();
                LastFetchTime = null;
            }
        }

        /// <summary>
        /// Removes keys taken from the stored record, not from the incoming one, so its old
        /// username or email keys do not remain after an update.
        /// </summary>
        private void RemoveExistingItem(CachedObject<JiraUserInfo> existingItem)
        {
            Option<string> accountIdOption = existingItem.Value.AccountId;
            Option<string> usernameOption = existingItem.Value.UserName;
            Option<string> emailOption = existingItem.Value.Email;

            accountIdOption.IfSome(accountId => { usersByAccountId.Remove(accountId); });
            usernameOption.IfSome(username => { usersByUsername.Remove(username); });
            emailOption.IfSome(email => { usersByEmail.Remove(email); });

            usersList.Remove(existingItem);
        }

        private void AddNewItem(CachedObject<JiraUserInfo> newItem)
        {
            Option<string> accountIdOption = newItem.Value.AccountId;
            Option<string> usernameOption = newItem.Value.UserName;
            Option<string> emailOption = newItem.Value.Email;

            // Indexer assignment overwrites: if another entry already has this key, the key now
            // points to the new item, while the other entry keeps its list slot and other keys.
            accountIdOption.IfSome(accountId => { usersByAccountId[accountId] = newItem; });
            usernameOption.IfSome(username => { usersByUsername[username] = newItem; });
            emailOption.IfSome(email => { usersByEmail[email] = newItem; });

            usersList.Add(newItem);
        }

        /// <summary>
        /// Account id takes priority: username is tried only when the record has no account id or
        /// no entry matches it. Returns None when neither key matches.
        /// </summary>
        private Option<CachedObject<JiraUserInfo>> GetCachedObject(Option<string> accountIdOption, Option<string> usernameOption)
        {
            CachedObject<JiraUserInfo> existingItem = null;
            accountIdOption.IfSome(accountId =>
            {
                existingItem = usersByAccountId.GetValueOrDefault(accountId);
            });

            if (existingItem == null)
            {
                usernameOption.IfSome(username =>
                {
                    existingItem = usersByUsername.GetValueOrDefault(username);
                });
            }

            return existingItem;
        }
    }
}
