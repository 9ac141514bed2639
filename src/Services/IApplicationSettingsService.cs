/*
 * Exposes application settings: a settable analytics switch, plus a read-only analytics client id
 * and crypto key.
 */
namespace synchronizer.Services
{
    public interface IApplicationSettingsService
    {
        bool IsAnalyticsOn { get; set; }
        string AnalyticsClientGuid { get; }
        string SynchronizerCryptoKey { get; }
    }
}
