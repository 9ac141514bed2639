/*
 * Chooses the TFS connector for a profile: a cloud profile gets the REST connector with fresh
 * fetchable and connection factories, and any other profile gets the SOAP connector.
 */
using synchronizer.Connectors.Tfs;
using synchronizer.Connectors.Tfs.Rest;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using synchronizer.Connectors.Tfs.Soap;
using synchronizer.Domain;

namespace synchronizer.Connectors
{
    public static class ConnectorFactory
    {
        public static TfsConnector CreateTfsConnector(SynchronizationProfile synchronizationProfile)
        {
            return synchronizationProfile.TfsIsCloud 
                ? new TfsRestConnector(synchronizationProfile, new FetchableFactory(), new TfsRestConnectionFactory()) 
                : new TfsSoapConnector(synchronizationProfile, new TfsSoapConnectionFactory()) as TfsConnector;
        }
    }
}
