/*
 * Returns the field metadata source for a profile: REST for cloud, SOAP otherwise. The SOAP source
 * connects in its own constructor, so creating it can already fail.
 */
using synchronizer.Connectors.Tfs.Models.Sources;
using synchronizer.Connectors.Tfs.Rest;
using synchronizer.Connectors.Tfs.Rest.Sources;
using synchronizer.Connectors.Tfs.Soap;
using synchronizer.Connectors.Tfs.Soap.Sources;
using synchronizer.Domain;

namespace synchronizer.Connectors.Tfs
{
    public static class TfsFieldMetaSourceFactory
    {
        public static ITfsFieldMetaSource GetFieldMetaSource(SynchronizationProfile synchronizationProfile)
        {
            return synchronizationProfile.TfsIsCloud 
                ? new TfsRestFieldMetaSource(synchronizationProfile, new TfsRestConnectionFactory()) as ITfsFieldMetaSource 
                : new TfsSoapFieldMetaSource(synchronizationProfile);
        }
    }
}
