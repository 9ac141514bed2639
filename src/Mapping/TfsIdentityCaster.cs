/*
 * Converts between TFS user identities and login names, keeping results in one static cache split
 * per TFS instance id. Lookups by login name, display name or email go through the cache's
 * GetOrLoad methods, which call the loaders defined here only on a miss. When the profile enables
 * a custom Active Directory property, the loaders open a domain context with openDomain and match
 * or read that property. Otherwise GetUserLoginFromTfsIdentity takes the unique name without its
 * domain prefix. Resolving a login from an identity reads only the cache, so in custom-AD mode it
 * finds a login only after a display-name or login-name lookup has stored that identity.
 */
using synchronizer.Models.Tfs;
using synchronizer.Connectors.Tfs.Sources.Users;
using System.Collections.Generic;
using log4net;
using synchronizer.Exceptions;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System;
using synchronizer.Domain.Entity;
using synchronizer.Services;
using LanguageExt;

namespace synchronizer.Mapping
{
    /**
     * Utility to convert TFS identity to login name (Jira user) and back.
     */
    public class TfsIdentityCaster
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsIdentityCaster));
        /// <summary>
        /// Single cache shared by all callers; its methods lock on it, so concurrent lookups run
        /// one at a time.
        /// </summary>
        public static TfsIdentityCasterCache Cache { get; private set; }

        static TfsIdentityCaster()
        {
            Cache = new TfsIdentityCasterCache();
        }

        /**
          * Converts TFS identity (of AssignedTo, CreatedBy, ChangedBy) to Jira user.
          */
        public static string GetUserLoginFromTfsIdentity(SyncProfile profile, TfsUserIdentity tfsUserIdentity, List<string> backupValue = null)
        {
            // A missing identity falls back to the first backup value, or to null when the list is
            // null or empty.
            if (tfsUserIdentity == null)
            {
                if (backupValue == null || backupValue.Count == 0) return null;
                return backupValue[0];
            }

            // In custom-AD mode the login comes only from the cache's by-identity map; an identity
            // never stored there yields the backup value.
            if (profile.UseCustomAdUserProperty)
            {
                string loginName = Cache.LoadLoginNameFromIdentity(profile.TfsCollection, tfsUserIdentity);
                if (loginName == null)
                {
                    // unable to find AD login name for UniqueName=... etc.
                    if (backupValue == null || backupValue.Count == 0) return null;
                    return backupValue[0];
                }

                return loginName;
            }
            else
            {
                return TfsIdentityCasterCache.withoutDomain(tfsUserIdentity.UniqueName);
            }
        }

        /**
         * Finds nice, human readable, display name from a login
         */
        public static string GetUserDisplayNameFromTfsIdentity(TfsUserIdentity tfsUserIdentity)
        {
            // A null identity gives an empty string rather than null.
            if (tfsUserIdentity == null) return string.Empty;
            return tfsUserIdentity.DisplayName;
        }

        /// <summary>
        /// Only the first login in the list is resolved and the rest are ignored; a missing
        /// instance id or an empty list returns null without touching the cache.
        /// </summary>
        public static TfsUserIdentity GetTfsUserIdentityFromLoginName(SyncProfile profile, ITfsService tfsService, ITfsUsersSynchronizationSource tfsUsersSource, List<string> login)
        {
            var guid = tfsService.GetInstanceId(profile);
            if (guid == null || login == null || login.Count == 0)
            {
                Log.Debug("GetTfsUserIdentityFromLoginName: Login name is empty, returning null");
                return null;
            }

            // The loader runs only on a cache miss, and a failed load is cached as an empty entry,
            // so later calls for the same login return null without querying again.
            var tfsIdentity = Cache.GetOrLoadFromLoginName(guid, login[0], () => LoadTfsIdentityFromLoginName(profile, tfsUsersSource, login[0]));

            if (tfsIdentity == null) Log.Debug("GetTfsUserIdentityFromLoginName: TFS identity for login name " + login[0] + " not found");
            return tfsIdentity;
        }

        /// <summary>
        /// An IdentityRef is matched by the key 'DisplayName &lt;UniqueName&gt;', and any other
        /// value by its ToString text.
        /// </summary>
        public static TfsUserIdentity GetTfsUserIdentityFromDisplayName(SyncProfile profile, ITfsService tfsService, ITfsUsersSynchronizationSource tfsUsersSource, object tfsValue)
        {
            if (tfsValue == null || string.IsNullOrEmpty(tfsValue.ToString()))
            {
                Log.Debug("GetTfsUserIdentityFromDisplayName: Display name is empty, returning null");
                return null;
            }

            try
            {
                var userIdentityRef = tfsValue as Microsoft.VisualStudio.Services.WebApi.IdentityRef;
                // Example: DisplayName D with UniqueName U gives the key 'D <U>'.
                var tfsDisplayName = userIdentityRef != null ? $"{userIdentityRef.DisplayName} <{userIdentityRef.UniqueName}>" : tfsValue.ToString();

                var instanceGuid = tfsService.GetInstanceId(profile);
                // On a miss the cache loads the identity, then its login through
                // LoadLoginNameFromTfsIdentity, and stores the entry under the display name, the
                // unique name and, when one was found, the login.
                var tfsIdentity = Cache.GetOrLoadFromDisplayName(instanceGuid, tfsDisplayName, () => tfsUsersSource.LoadTfsIdentityFromDisplayName(tfsDisplayName), tfsUserIdentity => LoadLoginNameFromTfsIdentity(profile, tfsUserIdentity));
                if (tfsIdentity == null) Log.Debug($"GetTfsUserIdentityFromDisplayName: TFS identity for display name {tfsValue} not found");
                return tfsIdentity;
            }
            catch (MultipleResultException exc)
            {
                // The exception lists every matching identifier; they are passed on as a login
                // list, and the login lookup resolves only the first of them.
                var identities = string.Join(", ", exc.AllUniqueIdentifiers);
                Log.Warn($"{tfsValue} matched multiple identities: {identities}. Using the first one");
                return GetTfsUserIdentityFromLoginName(profile, tfsService, tfsUsersSource, new List<string>(exc.AllUniqueIdentifiers));
            }
        }

        /// <summary>
        /// Without custom-AD mode the login is passed on as the TFS account name unchanged. With
        /// it, the login is matched in AD by the configured identity type, and the matched user's
        /// sAMAccountName becomes the account name.
        /// </summary>
        private static TfsUserIdentity LoadTfsIdentityFromLoginName(SyncProfile profile, ITfsUsersSynchronizationSource tfsUsersSource, string login)
        {
            string accountName = login;
            if (profile.UseCustomAdUserProperty)
            {
                // openDomain throws ArgumentException when the configured credentials fail
                // validation, and getIdentityType throws for an unsupported type name.
                using (PrincipalContext ctx = openDomain(profile))
                {
                    using (UserPrincipal principalByIdentity = UserPrincipal.FindByIdentity(ctx, getIdentityType(profile.CustomAdIdentityType), login))
                    {
                        if (principalByIdentity == null)
                        {
                            Log.Warn("Unable to find user principal matching login name=" + login + " in Active Directory " + profile.CustomAdHost);
                            return null;
                        }

                        // A null Enabled is treated like a disabled account, so such a user maps
                        // to no identity.
                        if (principalByIdentity.Enabled == null || !(bool)principalByIdentity.Enabled)
                        {
                            Log.Debug("User " + principalByIdentity.SamAccountName + " is disabled, not attempting the mapping");
                            return null;
                        }

                        accountName = principalByIdentity.SamAccountName;
                    }
                }
            }

            return tfsUsersSource.LoadTfsIdentityFromAccountName(accountName);
        }

        /// <summary>
        /// As with the login lookup, only the first address is used; a missing instance id or an
        /// empty list returns null.
        /// </summary>
        public static TfsUserIdentity GetTfsUserIdentityFromEmailAddress(SyncProfile profile, ITfsService tfsService, ITfsUsersSynchronizationSource tfsUsersSource, List<string> emailAddresses)
        {
            var guid = tfsService.GetInstanceId(profile);
            if (guid == null || emailAddresses == null || emailAddresses.Count == 0)
            {
                Log.Debug("GetTfsUserIdentityFromEmailAddress: Email address is empty, returning null");
                return null;
            }

            // A failed load is cached too, as an entry with a null identity.
            var tfsIdentity = Cache.GetOrLoadFromEmailAddress(guid, emailAddresses[0], () => tfsUsersSource.LoadTfsIdentityFromEmail(emailAddresses[0]));

            if (tfsIdentity == null) Log.Debug($"GetTfsUserIdentityFromEmailAddress: TFS identity for email address {emailAddresses[0]} not found");
            return tfsIdentity;
        }

        /// <summary>
        /// Returns the unique name itself when custom-AD mode is off. Otherwise it returns the AD
        /// attribute named by CustomAdIdentityType for the user found by that unique name. Null
        /// means the user is missing in AD, is disabled, or lacks the attribute.
        /// </summary>
        private static string LoadLoginNameFromTfsIdentity(SyncProfile profile, TfsUserIdentity tfsUserIdentity)
        {
            if (!profile.UseCustomAdUserProperty) return tfsUserIdentity.UniqueName;

            using (PrincipalContext ctx = openDomain(profile))
            {
                // Called without an identity type, so the unique name may match any identity form
                // AD accepts.
                using (UserPrincipal principal = UserPrincipal.FindByIdentity(ctx, tfsUserIdentity.UniqueName))
                {
                    if (principal == null)
                    {
                        Log.Warn("Unable to find user principal matching UniqueName=" + tfsUserIdentity.UniqueName + " in Active Directory " + profile.CustomAdHost);
                        return null;
                    }

                    using (var underlyingObject = principal.GetUnderlyingObject() as DirectoryEntry)
                    {
                        if (underlyingObject == null)
                        {
                            // well, this should never happen
                            var lExc = $"Principal {principal.SamAccountName} is not an Active Directory entry";
                            Log.Warn(lExc);
                            // Throwing here, rather than returning null, makes the whole
                            // display-name lookup fail and leaves nothing in the cache.
                            throw new Exception(lExc);
                        }

                        var objUserAccountControl = underlyingObject.Properties["userAccountControl"].Value;
                        if (objUserAccountControl == null)
                        {
                            // well, this should never happen
                            Log.Warn("Unable to read 'userAccountControl' attribute of user object of " + principal.SamAccountName);
                            return null;
                        }
                        int userAccountControl = (int)objUserAccountControl;
                        // Bit 0x0002 of userAccountControl is the AD ACCOUNTDISABLE flag; example:
                        // 0x0202 has it set, while 0x0200 does not.
                        if (Convert.ToBoolean(userAccountControl & 0x0002))
                        {
                            // user is disabled
                            Log.Debug("User " + principal.SamAccountName + " is disabled (userAccountControl=0x" + userAccountControl.ToString("X") + "), not attempting the mapping");
                            return null;
                        }

                        // The same profile setting that picks the identity type for the reverse
                        // lookup names the attribute read here.
                        var lIdentity = underlyingObject.Properties[profile.CustomAdIdentityType].Value;
                        if (lIdentity == null) Log.Debug($"Unable to find attribute {profile.CustomAdIdentityType} for the principal {principal.SamAccountName}");
                        return lIdentity == null ? null : lIdentity.ToString();
                    }
                }
            }
        }

        public class NullJiraJtoken : Newtonsoft.Json.Linq.JObject
        {
            public NullJiraJtoken()
            {
            }
        }

        /// <summary>
        /// Only the two exact, case-sensitive attribute names are accepted; anything else throws
        /// ArgumentException.
        /// </summary>
        public static IdentityType getIdentityType(string typeName)
        {
            switch (typeName)
            {
                case "sAMAccountName": return IdentityType.SamAccountName;
                case "userPrincipalName": return IdentityType.UserPrincipalName;
                default: throw new ArgumentException("Unsupported identity type: " + typeName);
            }
        }

        /// <summary>
        /// Opens a domain context on CustomAdHost with the profile's credentials; the caller owns
        /// the returned context and disposes it.
        /// </summary>
        public static PrincipalContext openDomain(SyncProfile profile)
        {
            PrincipalContext ctx = new PrincipalContext(ContextType.Domain,
                    profile.CustomAdHost,
                    profile.CustomAdLogin,
                    profile.CustomAdPassword);

            // Credentials are checked only when a login is configured; with a null login the
            // context binds with the process's own credentials and no check is made.
            if (profile.CustomAdLogin != null && !ctx.ValidateCredentials(profile.CustomAdLogin, profile.CustomAdPassword))
            {
                throw new ArgumentException("Invalid user credentials");
            }

            return ctx;
        }
    }
}
