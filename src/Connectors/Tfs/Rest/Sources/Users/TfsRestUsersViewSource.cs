using System;
using System.Collections.Generic;
using System.Threading;
using synchronizer.Connectors.Tfs.Sources.Users;
using synchronizer.Extensions;
using synchronizer.Models.Tfs;
using Microsoft.VisualStudio.Services.Graph.Client;

namespace synchronizer.Connectors.Tfs.Rest.Sources.Users
{
    /// <summary>
    /// Lists the allowed users through the Graph API over a connection supplied by the caller; this
    /// class never disposes that connection.
    /// </summary>
    public class TfsRestUsersViewSource : TfsRestUsersSource, ITfsUsersViewSource
    {
        private readonly SafeVssConnection safeVssConnection;

        public TfsRestUsersViewSource(SafeVssConnection safeVssConnection)
        {
            if (safeVssConnection == null)
            {
                throw new ArgumentNullException(nameof(safeVssConnection));
            }

            this.safeVssConnection = safeVssConnection;
        }

        protected override IEnumerable<TfsUserIdentity> FindAllAllowedUserIdentities(CancellationToken cancellationToken)
        {
            // Only the first page is read: the continuation token in the result is never followed,
            // so users beyond that page are not returned.
            PagedGraphUsers pagedGraphUsers = safeVssConnection.GetClient<GraphHttpClient>()
                                                               .ListUsersAsync(null, null, null, cancellationToken)
                                                               .SynchronouslyGetResult();
            return GetAllowedIdentities(pagedGraphUsers.GraphUsers);
        }
    }
}
