/*
 * Returns the TFS user identity of the authorized account, without taking any parameters.
 */
using synchronizer.Models.Tfs;

namespace synchronizer.Connectors.Tfs.Sources
{
    public interface ITfsAuthorizedIdentitySource
    {
        TfsUserIdentity GetAuthorizedTfsIdentity();
    }
}
