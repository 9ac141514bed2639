/*
 * Adds lookups that resolve one TFS identity from a display name, an account name or an email
 * address; none of these lookups takes a cancellation token.
 */
using synchronizer.Models.Tfs;

namespace synchronizer.Connectors.Tfs.Sources.Users
{
    public interface ITfsUsersSynchronizationSource : ITfsUsersSource
    {
        TfsUserIdentity LoadTfsIdentityFromDisplayName(string displayName);

        TfsUserIdentity LoadTfsIdentityFromAccountName(string accountName);

        TfsUserIdentity LoadTfsIdentityFromEmail(string emailAddress);
    }
}
