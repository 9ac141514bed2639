/*
 * Base for sources that turn graph users into TfsUserIdentity values and keep the result per
 * instance. AllowedUserIdentities calls the derived FindAllAllowedUserIdentities once, stores the
 * list as read-only and returns that same list on later calls. The static helpers read all graph
 * user pages and mark each identity by whether its display name is shared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio.Services.Graph.Client;
using synchronizer.Connectors.Tfs.Sources.Users;
using synchronizer.Extensions;
using synchronizer.Models.Tfs;

namespace synchronizer.Connectors.Tfs.Rest.Sources.Users
{
    public abstract class TfsRestUsersSource : ITfsUsersSource
    {
        /// <summary>
        /// Null until the first AllowedUserIdentities call; the cancellation token of that first
        /// call is the one used for loading.
        /// </summary>
        private ReadOnlyCollection<TfsUserIdentity> cachedUserIdentities;

        /// <summary>
        /// Groups by display name and flags a user as unique only if its group has one member. Two
        /// users both named "Dev One" both get false, while a lone "Dev Two" gets true.
        /// </summary>
        protected static IEnumerable<TfsUserIdentity> GetAllowedIdentities(IEnumerable<GraphUser> graphUsers)
        {
            return graphUsers
                    .GroupBy(user => user.DisplayName)
                    .SelectMany(user => user, TransformGraphUserIntoTfsUserIdentities);
        }

        /// <summary>
        /// Reads every page of the graph user listing, following the continuation token of each
        /// page.
        /// </summary>
        protected static List<GraphUser> ListAllGraphUsers(GraphHttpClient graphClient, CancellationToken cancellationToken)
        {
            var users = new List<GraphUser>();
            string continuationToken = null;
            do
            {
                var response = graphClient.ListUsersAsync(null, continuationToken, null, cancellationToken).SynchronouslyGetResult();
                // A page without users is skipped, but its token is still followed.
                if (response.GraphUsers != null)
                {
                    users.AddRange(response.GraphUsers);
                }

                // Only the first continuation value is used; paging stops when it is null or
                // empty.
                continuationToken = response.ContinuationToken?.FirstOrDefault();
            }
            while (!string.IsNullOrEmpty(continuationToken));

            return users;
        }

        private static TfsUserIdentity TransformGraphUserIntoTfsUserIdentities(IGrouping<string, GraphUser> groupOfUsersWithSameDisplayName, GraphUser user)
        {
            var hasUniqueDisplayName = groupOfUsersWithSameDisplayName.Count() == 1;
            return new TfsUserIdentity(user, hasUniqueDisplayName);
        }

        public IEnumerable<TfsUserIdentity> AllowedUserIdentities(CancellationToken cancellationToken)
        {
            return cachedUserIdentities ?? (cachedUserIdentities = FindAllAllowedUserIdentities(cancellationToken).ToList().AsReadOnly());
        }

        protected abstract IEnumerable<TfsUserIdentity> FindAllAllowedUserIdentities(CancellationToken cancellationToken);
    }
}
