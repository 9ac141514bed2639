/*
 * Resolves TFS user identities by display name, account name or email address. It uses the
 * identity management service of the collection named in the profile, and that service is obtained
 * once in the constructor. Each lookup reads direct membership with extended properties, throws
 * IdentityNotFoundException when nothing matches, and wraps a match in TfsUserIdentity.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using synchronizer.Connectors.Tfs.Sources.Users;
using synchronizer.Domain;
using synchronizer.Exceptions;
using synchronizer.Models.Tfs;

namespace synchronizer.Connectors.Tfs.Soap.Sources.Users
{
    public class TfsSoapUsersSynchronizationSource : ITfsUsersSynchronizationSource
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSoapUsersSynchronizationSource));
        private readonly IIdentityManagementService identityManagementService;

        /// <summary>
        /// Connects to the collection during construction, so connection failures surface when the
        /// object is created.
        /// </summary>
        public TfsSoapUsersSynchronizationSource(SynchronizationProfile synchronizationProfile)
        {
            identityManagementService = GetIdentityManagementService(synchronizationProfile);
        }

        public TfsUserIdentity LoadTfsIdentityFromDisplayName(string displayName)
        {
            try
            {
                // A display name can match several identities, so this lookup translates that
                // case. The other two lookups let MultipleIdentitiesFoundException propagate
                // unchanged.
                var tfsIdentity = identityManagementService.ReadIdentity(IdentitySearchFactor.DisplayName, displayName,
                    MembershipQuery.Direct, ReadIdentityOptions.ExtendedProperties);
                if (tfsIdentity == null)
                {
                    throw new IdentityNotFoundException($"Could not find TFS user matching Jira display name of {displayName}");
                }

                return new TfsUserIdentity(tfsIdentity);
            }
            catch (MultipleIdentitiesFoundException e)
            {
                // The resulting exception lists the unique name of every matching identity, so the
                // caller can tell them apart.
                throw new MultipleResultException(e.Message, e.MatchingIdentities.Select(identity => identity.UniqueName));
            }
        }

        public TfsUserIdentity LoadTfsIdentityFromAccountName(string accountName)
        {
            // Unlike the display-name lookup, a MultipleIdentitiesFoundException here is not
            // caught or converted.
            var tfsIdentity = identityManagementService.ReadIdentity(IdentitySearchFactor.AccountName, accountName,
                MembershipQuery.Direct, ReadIdentityOptions.ExtendedProperties);
            if (tfsIdentity == null)
            {
                throw new IdentityNotFoundException($"Could not find TFS user matching Jira login name of {accountName}");
            }

            return new TfsUserIdentity(tfsIdentity);
        }

        public TfsUserIdentity LoadTfsIdentityFromEmail(string emailAddress)
        {
            // A null result means no identity has this mail address, and it becomes
            // IdentityNotFoundException.
            var tfsIdentity = identityManagementService.ReadIdentity(IdentitySearchFactor.MailAddress, emailAddress,
                MembershipQuery.Direct, ReadIdentityOptions.ExtendedProperties);
            if (tfsIdentity == null)
            {
                throw new IdentityNotFoundException($"Could not find TFS user matching Jira mail address of {emailAddress}");
            }

            return new TfsUserIdentity(tfsIdentity);
        }

        private IIdentityManagementService GetIdentityManagementService(SynchronizationProfile synchronizationProfile)
        {
            var projectCollectionSource = new TfsSoapProjectCollectionSource(synchronizationProfile.TfsCredentials);
            // The project collection object is cast to TfsConnection to reach GetService. Any
            // other object type makes the cast throw.
            var projectCollection = (TfsConnection)projectCollectionSource.GetProjectCollectionObject(synchronizationProfile.TfsCollection);
            return projectCollection.GetService<IIdentityManagementService>();
        }

        public IEnumerable<TfsUserIdentity> AllowedUserIdentities(CancellationToken cancellationToken)
        {
            Log.Warn("Not implemented method");
            return Enumerable.Empty<TfsUserIdentity>();
        }
    }
}
