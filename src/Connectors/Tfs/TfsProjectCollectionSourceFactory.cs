/*
 * Chooses the project collection source by whether the credentials point at hosted TFS. The method
 * is a virtual instance member, so a subclass can replace the choice.
 */
using synchronizer.Connectors.Tfs.Models;
using synchronizer.Connectors.Tfs.Rest.Sources;
using synchronizer.Connectors.Tfs.Soap.Sources;
using synchronizer.Connectors.Tfs.Sources;

namespace synchronizer.Connectors.Tfs
{
    public class TfsProjectCollectionSourceFactory
    {
        public virtual ITfsProjectCollectionSource CreateProjectCollectionSource(TfsCredentials tfsCredentials)
        {
            return tfsCredentials.IsHostedTfs
                ? new TfsRestProjectCollectionSource(tfsCredentials) as ITfsProjectCollectionSource
                : new TfsSoapProjectCollectionSource(tfsCredentials);
        }
    }
}
