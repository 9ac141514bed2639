/*
 * Returns the allowed TFS user identities, and the call can be cancelled through the supplied
 * token.
 */
using System.Collections.Generic;
using System.Threading;
using synchronizer.Models.Tfs;

namespace synchronizer.Connectors.Tfs.Sources.Users
{
    public interface ITfsUsersSource
    {
        IEnumerable<TfsUserIdentity> AllowedUserIdentities(CancellationToken cancellationToken);
    }
}
