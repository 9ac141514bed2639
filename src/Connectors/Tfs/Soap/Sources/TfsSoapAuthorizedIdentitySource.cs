/*
 * Reports the identity that the SOAP configuration server is authenticated as.
 */
using System;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using synchronizer.Connectors.Tfs.Sources;
using synchronizer.Models.Tfs;

namespace synchronizer.Connectors.Tfs.Soap.Sources
{
    public class TfsSoapAuthorizedIdentitySource : ITfsAuthorizedIdentitySource
    {
        private readonly TfsConfigurationServer tfsConfigurationServer;

        public TfsSoapAuthorizedIdentitySource(TfsConfigurationServer tfsConfigurationServer)
        {
            this.tfsConfigurationServer = tfsConfigurationServer ?? throw new ArgumentNullException(nameof(tfsConfigurationServer));
        }

        public TfsUserIdentity GetAuthorizedTfsIdentity()
        {
            try
            {
                return new TfsUserIdentity(tfsConfigurationServer.AuthorizedIdentity);
            }
            catch (TeamFoundationServerUnauthorizedException e)
            {
                // An unauthorized failure from TFS is rethrown as UnauthorizedAccessException
                // carrying only the message. The original exception is not attached as the inner
                // exception, and other exceptions pass through unchanged.
                throw new UnauthorizedAccessException(e.Message);
            }
        }
    }
}
