/*
 * Caches TFS user identities per TFS instance id, each instance holding four maps keyed by login
 * name, display name, unique name and email address. Every public method locks on the cache
 * object, gets or creates the per-instance maps through getOrCreate, and on a miss calls the
 * loader delegate the caller supplies, so loaders run while the lock is held. Display-name and
 * login-name loads store one shared entry under several keys, which lets LoadLoginNameFromIdentity
 * answer from the unique-name map without loading. Failed loads are stored as entries with null
 * values, so they are not retried until prune removes them.
 */
using synchronizer.Models.Tfs;
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace synchronizer.Mapping
{
    /// <summary>
    /// Handles the caching of TfsIdentityCaster
    /// </summary>
    public class TfsIdentityCasterCache
    {
        /// <summary>
        /// Maps each lower-cased instance id to its maps; items are created on first use and never
        /// removed, because prune only empties the maps inside.
        /// </summary>
        private readonly Dictionary<string, Cache> caches = new Dictionary<string, Cache>();

        public TfsIdentityCasterCache()
        {
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsIdentityCasterCache));

        /// <summary>
        /// One cached result; the same instance may sit in several maps at once, and its added time
        /// drives age-based pruning.
        /// </summary>
        private class Entry
        {
            public readonly DateTime added;
            public readonly TfsUserIdentity tfsUserIdentity;
            public readonly string loginName;
            public Entry(TfsUserIdentity tfsUserIdentity, string loginName)
            {
                this.tfsUserIdentity = tfsUserIdentity;
                this.loginName = loginName;
                this.added = DateTime.Now;
            }
        }

        /// <summary>
        /// The four lookup maps for one instance id. Only display-name and login-name loads add to
        /// byIdentity and byLogin, while byEmail entries appear in no other map.
        /// </summary>
        private class Cache
        {
            public readonly IDictionary<string, Entry> byLogin = new Dictionary<string, Entry>();
            public readonly IDictionary<string, Entry> byDisplayName = new Dictionary<string, Entry>();
            public readonly IDictionary<string, Entry> byIdentity = new Dictionary<string, Entry>();   // uniqueName is the key
            public readonly IDictionary<string, Entry> byEmail = new Dictionary<string, Entry>();   
        }

        /// <summary>
        /// Get TFS identity from cache looked up by given email address or load it from AD (ADs domain based on profile).
        /// </summary>
        /// <param name="guid">instance id</param>
        /// <param name="emailAddress">email address</param>
        /// <param name="byEmailLoader">TFS user identity loader</param>
        /// <returns>TFS identity</returns>
        public TfsUserIdentity GetOrLoadFromEmailAddress(string guid, string emailAddress, Func<TfsUserIdentity> byEmailLoader)
        {
            // Uses the same monitor as every other method here, so lookups and prunes never
            // interleave.
            lock (this)
            {
                var cache = getOrCreate(guid);
                // ContainsKey is used rather than a null check, so a stored empty entry counts as
                // a hit and the loader is not called again.
                if (!cache.byEmail.ContainsKey(emailAddress))
                {
                    Log.Debug($"GetOrLoadFromEmailAddress: Email address \"{emailAddress}\" not found in \"By EmailAddress\" cache, loading from TFS/AD");

                    var tfsIdentity = byEmailLoader();
                    var entry = new Entry(tfsIdentity, tfsIdentity?.UniqueName);
                    cache.byEmail[emailAddress] = entry;
                }
                else
                {
                    Log.Debug($"GetOrLoadFromEmailAddress: Email address \"{emailAddress}\" found in \"By EmailAddress\" cache");
                }

                // Reads back through the map, so a cached miss returns null.
                return cache.byEmail[emailAddress].tfsUserIdentity;
            }
        }

        /// <summary>
        /// Get TFS identity from cache looked up by given display name or load it from AD (ADs domain based on profile).
        /// </summary>
        /// <param name="guid">instance id</param>
        /// <param name="displayName">display name</param>
        /// <param name="idLoader">TFS user identity loader</param>
        /// <param name="loginLoader">Login name loader</param>
        /// <returns>TFS identity</returns>
        public TfsUserIdentity GetOrLoadFromDisplayName(string guid, string displayName, Func<TfsUserIdentity> idLoader, Func<TfsUserIdentity, string> loginLoader)
        {
            lock (this)
            {
                var cache = getOrCreate(guid);
                if (!cache.byDisplayName.ContainsKey(displayName))
                {
                    Log.Debug($"GetOrLoadFromDisplayName: Display Name \"{displayName}\" not found in \"By DisplayName\" cache, loading from TFS/AD");

                    // If idLoader throws, nothing is stored and the exception reaches the caller;
                    // TfsIdentityCaster catches MultipleResultException from this call.
                    var tfsIdentity = idLoader();
                    if (tfsIdentity != null)
                    {
                        // loginLoader runs only for a found identity, and its result may be null.
                        var loginName = loginLoader(tfsIdentity);
                        var entry = new Entry(tfsIdentity, loginName);
                        cache.byDisplayName[displayName] = entry;
                        // Storing the entry under the unique name lets LoadLoginNameFromIdentity
                        // find the login later; any earlier entry for that unique name is
                        // replaced.
                        cache.byIdentity[tfsIdentity.UniqueName] = entry;
                        // A null login cannot be a Dictionary key, so such an entry simply stays
                        // unreachable by login.
                        if (loginName != null)
                        {
                            cache.byLogin[loginName] = entry;
                        }
                        else
                        {
                            Log.Warn("Unable to determine login name for identity " + tfsIdentity.UniqueName);
                        }
                    }
                    else
                    {
                        Log.Warn("Unable to load TFS identity from display name=" + displayName);
                        // Only the display-name key records the miss; no other map is touched.
                        var entry = new Entry(null, null);
                        cache.byDisplayName[displayName] = entry;
                        return null;
                    }
                }
                else
                {
                    Log.Debug($"GetOrLoadFromDisplayName: Display Name \"{displayName}\" found in \"By DisplayName\" cache");
                }

                return cache.byDisplayName[displayName].tfsUserIdentity;
            }
        }

        /// <summary>
        /// Get TFS identity from cache looked up by given Login name or load it from AD (ADs domain based on profile).
        /// </summary>
        /// <param name="guid">instance id</param>
        /// <param name="loginName">Login name</param>
        /// <param name="loader">TFS user identity loader</param>
        /// <returns>TFS identity</returns>
        public TfsUserIdentity GetOrLoadFromLoginName(string guid, string loginName, Func<TfsUserIdentity> loader)
        {
            lock (this)
            {
                var cache = getOrCreate(guid);
                if (!cache.byLogin.ContainsKey(loginName))
                {
                    // refresh "cache" from source (TFS and AD), save result for future reference into cache
                    Log.Debug($"GetOrLoadFromLoginName: Login Name {loginName} not found in \"By Login\" cache, loading from TFS/AD");

                    var tfsIdentity = loader();
                    if (tfsIdentity != null)
                    {
                        // The requested login, not a value read from AD, is stored as the entry's
                        // login, so LoadLoginNameFromIdentity later returns it exactly as the
                        // caller passed it.
                        var entry = new Entry(tfsIdentity, loginName);
                        cache.byLogin[loginName] = entry;
                        // Keyed by the bare DisplayName, so a display-name lookup whose key has
                        // the 'Name <UniqueName>' form does not match this entry.
                        cache.byDisplayName[tfsIdentity.DisplayName] = entry;
                        cache.byIdentity[tfsIdentity.UniqueName] = entry;
                    }
                    else
                    {
                        var entry = new Entry(null, null);
                        cache.byLogin[loginName] = entry;
                        Log.Warn("Unable to load TFS identity from login name=" + loginName);
                        return null;
                    }
                }
                else
                {
                    Log.Debug($"GetOrLoadFromLoginName: Login Name {loginName} found in \"By Login\" cache");
                }

                var tfsIdentityToReturn = cache.byLogin[loginName] != null ? cache.byLogin[loginName].tfsUserIdentity : null;
                if (tfsIdentityToReturn == null)
                {
                    Log.Debug($"GetOrLoadFromLoginName: TFS identity for login {loginName} is null in \"By Login\" cache");
                }

                return tfsIdentityToReturn;
            }
        }

        /// <summary>
        /// Get login name from cache looked up by given identity.
        /// </summary>
        /// <param name="guid">instance id</param>
        /// <param name="tfsUserIdentity">TFS user identity</param>
        /// <returns>login name for that identity</returns>
        public string LoadLoginNameFromIdentity(string guid, TfsUserIdentity tfsUserIdentity)
        {
            lock (this)
            {
                if (tfsUserIdentity == null)
                {
                    Log.Debug("LoadLoginNameFromIdentity: TFS identity is null, returning null");
                    return null;
                }

                var cache = getOrCreate(guid);
                // Never loads anything. An identity that no display-name or login-name load has
                // stored gives null, and so does one whose login could not be resolved.
                var loginName = cache.byIdentity.ContainsKey(tfsUserIdentity.UniqueName) ? cache.byIdentity[tfsUserIdentity.UniqueName].loginName : null;
                if (loginName == null)
                {
                    Log.Debug($"LoadLoginNameFromIdentity: login name for identity {tfsUserIdentity.UniqueName} is null in \"By Identity\" cache");
                }

                return loginName;
            }
        }

        /// <summary>
        /// Empties the four maps of one instance: entries older than howOld when it is given, and
        /// every entry otherwise. Calling it for an unknown id creates empty maps for that id.
        /// </summary>
        public void prune(string guid, TimeSpan? howOld = null)
        {
            lock (this)
            {
                var cache = getOrCreate(guid);
                pruneCache("By Display Name", cache.byDisplayName, howOld);
                pruneCache("By Login", cache.byLogin, howOld);
                pruneCache("By Identity", cache.byIdentity, howOld);
                pruneCache("By Email", cache.byEmail, howOld);
            }
        }

        /// <summary>
        /// Styles like CORPORATE\jirauser are cumbersome for watchgas commands, remove domain part if any.
        /// </summary>
        /// <param name="domainAndUser">in CORPORATE\jirauser format</param>
        /// <returns>jirauser</returns>
        public static string withoutDomain(string domainAndUser)
        {
            // Only the text after the first backslash is kept, and null comes back as null;
            // example: A\B\c gives B\c.
            int idx = domainAndUser == null ? -1 : domainAndUser.IndexOf("\\");
            if (idx >= 0) return domainAndUser.Substring(idx + 1);
            return domainAndUser;
        }

        private void pruneCache(string cacheNameForDebug, IDictionary<string, Entry> cache, TimeSpan? howOld)
        {
            // A null howOld means clear everything.
            if (howOld.HasValue)
            {
                // prune only
                IList<string> tfsIdsToPrune = new List<string>();
                // now is taken once per map, so every entry in this map is compared with the same
                // instant.
                DateTime now = DateTime.Now;
                foreach (var entry in cache)
                {
                    DateTime entryKillTime = entry.Value.added;
                    entryKillTime = entryKillTime.Add((TimeSpan)howOld);

                    // An entry is removed once added plus howOld lies before now; example: an
                    // entry added at time t with howOld of 30 minutes goes in any prune run after
                    // t + 30 minutes.
                    if (entryKillTime.CompareTo(now) < 0)
                    {
                        tfsIdsToPrune.Add(entry.Key);
                    }
                }

                if (tfsIdsToPrune.Any())
                {
                    Log.Debug("Pruning " + tfsIdsToPrune.Count() + " user identities from cache \"" + cacheNameForDebug + "\"");
                }

                // Keys are collected first and removed after the loop, because removing from a
                // Dictionary while enumerating it throws.
                foreach (var tfsId in tfsIdsToPrune)
                {
                    cache.Remove(tfsId);
                }
            }
            else
            {
                Log.Debug("Pruning all " + cache.Count() + " user identities from cache \"" + cacheNameForDebug + "\"");
                cache.Clear();
            }
        }

        private Cache getOrCreate(string guid)
        {
            // Lower-casing makes ids that differ only in case share one set of maps; a null guid
            // throws here.
            var caseInsensitiveGuid = guid.ToLowerInvariant();
            if (!caches.ContainsKey(caseInsensitiveGuid))
            {
                caches.Add(caseInsensitiveGuid, new Cache());
            }
            return caches[caseInsensitiveGuid];
        }
    }
}
