/*
 * Always builds the REST users view source over the connection it is given; unlike the other
 * factories, it has no SOAP branch.
 */
using synchronizer.Connectors.Tfs.Rest.Sources.Users;
using synchronizer.Connectors.Tfs.Sources.Users;

namespace synchronizer.Connectors.Tfs
{
    public static class TfsUsersViewSourceFactory
    {
        public static ITfsUsersViewSource GetUsersSource(SafeVssConnection safeVssConnection)
        {
            return new TfsRestUsersViewSource(safeVssConnection);
        }
    }
}
