/*
 * Wraps a value with the time it was cached and decides when it is stale: by age, or, when the
 * ClearCacheDailyAt app setting is present, once per day after a configured time.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Reactive.PlatformServices;
using Microsoft.TeamFoundation.Common;

namespace synchronizer.Utils
{
    public class CachedObject<T>
    {
        public readonly T Value;

        private readonly DateTime UpdateTime;
        private readonly NameValueCollection appSettings;
        private readonly ISystemClock systemClock;

        /// <summary>
        /// Clock, timestamp and settings are injectable here; the one-argument constructor uses the
        /// system clock, the application's appSettings and the current UTC time instead.
        /// </summary>
        public CachedObject(T value, ISystemClock systemClock, DateTime updateDateTime,
            NameValueCollection appSettings)
        {
            Value = value;
            this.systemClock = systemClock;
            this.appSettings = appSettings;
            UpdateTime = updateDateTime;
        }

        public CachedObject(T value)
        {
            Value = value;
            systemClock = new DefaultSystemClock();
            appSettings = ConfigurationManager.AppSettings;
            UpdateTime = systemClock.UtcNow.UtcDateTime;
        }

        public int GetCacheAgeInSeconds()
        {
            // Fractional seconds are truncated, so an age of 90.9 seconds gives 90.
            return (int) (systemClock.UtcNow - UpdateTime).TotalSeconds;
        }

        public override string ToString()
        {
            return $"CachedObject[UpdateTime = {UpdateTime}, Value = ({Value})]";
        }

        public bool ShouldBeRecached(int maxAgeOfCacheInSeconds)
        {
            var ifClearCacheDaily = appSettings["ClearCacheDailyAt"];
            // Without the daily setting, staleness depends only on age: with a maximum of 300, an
            // age of 300 is fresh and 301 is stale.
            if (ifClearCacheDaily.IsNullOrEmpty()) return GetCacheAgeInSeconds() > maxAgeOfCacheInSeconds;

            // In daily mode, an entry whose update date matches today's date is never stale,
            // whatever its age.
            var isFromToday = UpdateTime.ToLocalTime().Date.CompareTo(systemClock.UtcNow.Date) == 0;
            if (isFromToday) return false;

            // Cached object will be refreshed only once a day
            var time = Convert.ToDateTime(ifClearCacheDaily);
            var dayTime = time.ToUniversalTime().TimeOfDay;
            return systemClock.UtcNow.TimeOfDay.CompareTo(dayTime) == 1;
        }
    }
}
