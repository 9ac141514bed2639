/*
 * Lists the user identities for views through a connection given at construction. The graph users
 * returned by ListAllGraphUsers are passed to GetAllowedIdentities. This class only supplies the
 * graph client.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using synchronizer.Connectors.Tfs.Sources.Users;
using synchronizer.Extensions;
using synchronizer.Models.Tfs;
using Microsoft.VisualStudio.Services.Graph.Client;

namespace synchronizer.Connectors.Tfs.Rest.Sources.Users
{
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

        /// <summary>
        /// A graph client is taken from the stored connection on each call. The connection is not
        /// disposed here, because it is held for the lifetime of this object.
        /// </summary>
        protected override IEnumerable<TfsUserIdentity> FindAllAllowedUserIdentities(CancellationToken cancellationToken)
        {
            // Every page is read by following the continuation token in each result.
            return GetAllowedIdentities(ListAllGraphUsers(safeVssConnection.GetClient<GraphHttpClient>(), cancellationToken));
        }
    }
}
