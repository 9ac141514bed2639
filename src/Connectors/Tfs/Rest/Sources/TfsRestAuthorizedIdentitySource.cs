/*
 * Checks a set of TFS credentials by opening a short-lived connection to the collection URI and
 * reading the identity the server authorized. Each call opens and disposes its own VssConnection,
 * and an identity whose UniqueName is Anonymous is treated as not authorized.
 */
using System;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.Organization.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using synchronizer.Tfs4jira2.Exceptions;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Sources;
using synchronizer.Models.Tfs;

namespace synchronizer.Connectors.Tfs.Rest.Sources
{
    public class TfsRestAuthorizedIdentitySource : ITfsAuthorizedIdentitySource
    {
        private readonly TfsCredentials tfsCredentials;

        public TfsRestAuthorizedIdentitySource(TfsCredentials tfsCredentials)
        {
            if (tfsCredentials == null)
            {
                throw new ArgumentNullException(nameof(tfsCredentials));
            }
            this.tfsCredentials = tfsCredentials;
        }

        public TfsUserIdentity GetAuthorizedTfsIdentity()
        {
            var vssCredentials = new VssBasicCredential(tfsCredentials.User, tfsCredentials.Password);
            using (var vssConnection = new VssConnection(TfsRestConnectionFactory.GetTfsDefaultCollectionUri(tfsCredentials.Url), vssCredentials))
            {
                try
                {
                    var tfsUserIdentity = new TfsUserIdentity(vssConnection.AuthorizedIdentity);

                    // An anonymous identity is rejected so that callers never receive it as a
                    // valid user.
                    if ("Anonymous".Equals(tfsUserIdentity.UniqueName))
                    {
                        throw new TfsConnectionException($"You are not authorized to access {tfsCredentials.Url}");
                    }

                    return tfsUserIdentity;
                }
                catch (Exception e)
                {
                    throw new TfsConnectionException($"Error while connecting to TFS server: {e.Message}", e);
                }
            }
        }
    }
}
