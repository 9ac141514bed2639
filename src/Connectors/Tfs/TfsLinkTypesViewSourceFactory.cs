/*
 * Returns the link types view source for a profile. Cloud profiles get the REST source built from
 * the profile's credentials alone, and others get the SOAP source given the whole profile.
 */
using synchronizer.Connectors.Tfs.Rest.Sources.Links;
using synchronizer.Connectors.Tfs.Soap.Sources.Links;
using synchronizer.Connectors.Tfs.Sources.Links;
using synchronizer.Domain;

namespace synchronizer.Connectors.Tfs
{
    public static class TfsLinkTypesViewSourceFactory
    {
        public static ITfsLinkTypesViewSource GetLinkTypesSourceSource(SynchronizationProfile synchronizationProfile)
        {
            return synchronizationProfile.TfsIsCloud
                ? new TfsRestLinkTypesViewSource(synchronizationProfile.TfsCredentials) as ITfsLinkTypesViewSource
                : new TfsSoapLinkTypesViewSource(synchronizationProfile);
        }
    }
}
