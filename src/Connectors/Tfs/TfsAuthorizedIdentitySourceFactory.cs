/*
 * Picks how to read the signed-in TFS identity. Hosted credentials use the REST source, while
 * others first open an authenticated SOAP connection, so connection errors on that path surface
 * during creation.
 */
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Rest.Sources;
using synchronizer.Connectors.Tfs.Soap;
using synchronizer.Connectors.Tfs.Soap.Sources;
using synchronizer.Connectors.Tfs.Sources;

namespace synchronizer.Connectors.Tfs
{
    public static class TfsAuthorizedIdentitySourceFactory
    {
        public static ITfsAuthorizedIdentitySource CreateTfsAuthorizedIdentitySource(TfsCredentials tfsCredentials)
        {
            return tfsCredentials.IsHostedTfs
                ? new TfsRestAuthorizedIdentitySource(tfsCredentials) as ITfsAuthorizedIdentitySource
                : new TfsSoapAuthorizedIdentitySource(new TfsSoapConnectionFactory().Create(tfsCredentials));
        }
    }
}
