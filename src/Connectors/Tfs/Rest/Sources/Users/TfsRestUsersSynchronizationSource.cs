/*
 * Resolves TFS identities for users mapped from Jira by display name, account name or email. It
 * looks them up in a list of all graph users that is read once per instance. The Lazy field loads
 * every page on first use, with no cancellation, and the same list then serves both the lookups
 * here and the base class's allowed-identity listing. Lookups that find nobody throw
 * IdentityNotFoundException instead of returning null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.VisualStudio.Services.Graph.Client;
using synchronizer.Connectors.Tfs.Sources.Users;
using synchronizer.Models.Tfs;
using System.Threading;
using synchronizer.Exceptions;
using synchronizer.Extensions;

namespace synchronizer.Connectors.Tfs.Rest.Sources.Users
{
    public class TfsRestUsersSynchronizationSource : TfsRestUsersSource, ITfsUsersSynchronizationSource
    {
        private readonly Microsoft.VisualStudio.Services.Graph.Client.GraphHttpClient graphClient;
        /// <summary>
        /// Loaded on first access to Value; Lazy in its default mode runs the factory once even if
        /// several threads ask at the same time.
        /// </summary>
        private readonly Lazy<ReadOnlyCollection<GraphUser>> graphUsers;

        public TfsRestUsersSynchronizationSource(GraphHttpClient graphClient)
        {
            if (graphClient == null)
            {
                throw new ArgumentNullException(nameof(graphClient));
            }

            this.graphClient = graphClient;
            graphUsers = new Lazy<ReadOnlyCollection<GraphUser>>(PagedGraphUsersFactory);
        }

        /// <summary>
        /// Compares against the text "display name &lt;principal name&gt;", so the input "Dev One
        /// &lt;dev1&gt;" matches a user with display name "Dev One" and principal name "dev1"; the
        /// match is exact and case-sensitive.
        /// </summary>
        public TfsUserIdentity LoadTfsIdentityFromDisplayName(string displayName)
        {
            var graphUser = graphUsers.Value
                .Find(user => $"{user.DisplayName} <{user.PrincipalName}>".Equals(displayName));

            // Identities found here are always built with the unique-display-name flag set to
            // true, unlike those from GetAllowedIdentities.
            return graphUser.Match(user => new TfsUserIdentity(user, true), () => throw new IdentityNotFoundException($"Could not find TFS user matching Jira display name of {displayName}"));
        }

        public TfsUserIdentity LoadTfsIdentityFromAccountName(string accountName)
        {
            var graphUser = graphUsers.Value
                .Find(user => user.PrincipalName.Equals(accountName));

            return graphUser.Match(user => new TfsUserIdentity(user, true), () => throw new IdentityNotFoundException($"Could not find TFS user matching Jira account name of {accountName}"));
        }

        public TfsUserIdentity LoadTfsIdentityFromEmail(string emailAddress)
        {
            // Users without a mail address are skipped rather than compared.
            var graphUser = graphUsers.Value
                .Find(user => user.MailAddress != null && user.MailAddress.Equals(emailAddress));

            return graphUser.Match(user => new TfsUserIdentity(user, true), () => throw new IdentityNotFoundException($"Could not find TFS user matching Jira email address of {emailAddress}"));
        }

        protected override IEnumerable<TfsUserIdentity> FindAllAllowedUserIdentities(CancellationToken cancellationToken)
        {
            return GetAllowedIdentities(graphUsers.Value);
        }

        /// <summary>
        /// Reads every page returned by ListUsersAsync, following the continuation token.
        /// </summary>
        private ReadOnlyCollection<GraphUser> PagedGraphUsersFactory()
        {
            return ListAllGraphUsers(graphClient, CancellationToken.None).AsReadOnly();
        }
    }
}
