/*
 * Creates the projects source for the given credentials. Hosted TFS goes to REST, while the SOAP
 * path first opens an authenticated configuration server and scopes the source to the credentials'
 * collection GUID.
 */
using synchronizer.Connectors.Generic.Sources;
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Rest.Sources;
using synchronizer.Connectors.Tfs.Soap;
using synchronizer.Connectors.Tfs.Soap.Sources;

namespace synchronizer.Connectors.Tfs
{
    public class TfsProjectsSourceFactory
    {
        public static IProjectsSource CreateProjectsSource(TfsCredentials tfsCredentials)
        {
            if (tfsCredentials.IsHostedTfs)
            {
                return new TfsRestProjectsSource(tfsCredentials);
            }

            var tfsConnectionFactory = new TfsSoapConnectionFactory();
            var tfsConfigurationServer = tfsConnectionFactory.Create(tfsCredentials);
            return new TfsSoapProjectsSource(tfsCredentials.CollectionGuid, tfsConfigurationServer);
        }
    }
}
