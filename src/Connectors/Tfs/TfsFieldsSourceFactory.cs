/*
 * Returns a fields source built directly from the credentials: the REST implementation for hosted
 * TFS and the SOAP one for any other server.
 */
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Rest.Sources;
using synchronizer.Connectors.Tfs.Soap.Sources;
using synchronizer.Connectors.Tfs.Sources;

namespace synchronizer.Connectors.Tfs
{
    public static class TfsFieldsSourceFactory
    {
        public static ITfsFieldsSource CreateFieldsSource(TfsCredentials tfsCredentials)
        {
            return tfsCredentials.IsHostedTfs 
                ? new TfsRestFieldsSource(tfsCredentials) as ITfsFieldsSource 
                : new TfsSoapFieldSource(tfsCredentials);
        }
    }
}
