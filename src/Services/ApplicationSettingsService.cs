/*
 * Reads and writes three application-wide settings stored as key/value rows in the
 * ApplicationSettings table. Each accessor opens a fresh context from SyncProfileService and
 * disposes it when done. The analytics flag is read-write. The client GUID and the crypto key are
 * read-only, and each is created and saved the first time it is missing. SyncProfileService must
 * be set before any property is touched, because every accessor goes through it.
 */
using synchronizer.Domain;
using System;

namespace synchronizer.Services
{
    public class ApplicationSettingsService : IApplicationSettingsService
    {
        public const string AnalyticsOnSettingKey = "ANALYTICS.ON";
        public const string AnalyticsClientGuidSettingsKey = "ANALYTICS.CLIENT.GUID";
        public const string SynchronizerCryptoKeySettingsKey = "SYNCHRONIZER.CRYPTOKEY";

        /// <summary>
        /// Holds the crypto key after the first successful read or generation, so later gets on
        /// this instance skip the database.
        /// </summary>
        private string synchronizerCryptoKey = null;

        public ISyncProfileService SyncProfileService { get; set; }

        public bool IsAnalyticsOn
        {
            get
            {
                using (SynchronizerDbContext context = SyncProfileService.GetContext())
                {
                    var analyticsOnSetting = context.ApplicationSettings.Find(AnalyticsOnSettingKey);

                    // A missing row counts as on; otherwise only the exact lowercase string "true"
                    // is on, so "True" or "1" read as off.
                    return analyticsOnSetting == null || "true".Equals(analyticsOnSetting.Value);
                }
            }
            set
            {
                using (SynchronizerDbContext context = SyncProfileService.GetContext())
                {
                    // Stored as lowercase text so the getter's exact comparison with "true"
                    // matches.
                    string analyticsOnSettingValueToSave = value ? "true" : "false";

                    var analyticsOnSetting = context.ApplicationSettings.Find(AnalyticsOnSettingKey);

                    // Updates the tracked row in place, or inserts one on the first save; either
                    // way the single SaveChanges below persists it.
                    if (analyticsOnSetting != null)
                    {
                        analyticsOnSetting.Value = analyticsOnSettingValueToSave;
                    }
                    else
                    {
                        context.ApplicationSettings.Add(new Domain.Entity.ApplicationSetting(AnalyticsOnSettingKey, analyticsOnSettingValueToSave));
                    }

                    context.SaveChanges();
                }
            }
        }

        public string AnalyticsClientGuid
        {
            get
            {
                using (IApplicationSettingsContext context = SyncProfileService.GetApplicationSettingsContext())
                {
                    var guidSetting = context.ApplicationSettings.Find(AnalyticsClientGuidSettingsKey);
                    var guid = guidSetting != null ? guidSetting.Value : null;

                    // On first access no row exists, so a new GUID is generated and saved; later
                    // reads return the stored value unchanged.
                    if (string.IsNullOrEmpty(guid))
                    {
                        guid = Guid.NewGuid().ToString();
                        context.ApplicationSettings.Add(new Domain.Entity.ApplicationSetting(AnalyticsClientGuidSettingsKey, guid));
                        context.SaveChanges();
                    }

                    return guid;
                }
            }
        }

        public string SynchronizerCryptoKey
        {
            get
            {
                if (synchronizerCryptoKey != null)
                {
                    // synchronizer Crypto Key already got
                    return synchronizerCryptoKey;
                }

                using (IApplicationSettingsContext context = SyncProfileService.GetApplicationSettingsContext())
                {
                    var cryptoKeySetting = context.ApplicationSettings.Find(SynchronizerCryptoKeySettingsKey);

                    if (cryptoKeySetting != null)
                    {
                        // if a key is in the database, get it from the database
                        synchronizerCryptoKey = cryptoKeySetting.Value;
                        return synchronizerCryptoKey;
                    }

                    // else generate a new key and save it in the database
                    var cryptoService = new CryptoService();
                    // A fresh random GUID string is the input handed to GenerateKey; the resulting
                    // key is stored so that later instances load it from the row instead of
                    // generating a new one.
                    var newKey = cryptoService.GenerateKey(Guid.NewGuid().ToString());

                    context.ApplicationSettings.Add(new Domain.Entity.ApplicationSetting(SynchronizerCryptoKeySettingsKey, newKey));
                    context.SaveChanges();

                    synchronizerCryptoKey = newKey;
                    return synchronizerCryptoKey;
                }
            }
        }
    }
}
