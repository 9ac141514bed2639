/*
 * Sends usage events and timings to Google Analytics through the Measurement Protocol collect
 * endpoint. Each public method builds a dictionary of hit parameters. Send or SendSync then adds
 * the common v, tid and cid parameters, form-encodes the whole set and posts it through the
 * injected HttpClientWrapper. SendEvent and SendTimingEvent do nothing when the settings service
 * reports analytics off, and they post without waiting. SendSynchronousAnonymousEvent skips that
 * check, blocks until the post completes, and uses a client id taken from the site name instead of
 * the configured one.
 */
namespace synchronizer.Client
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Web;
    using System.Web.Hosting;

    using Helpers;

    using global::Unity;

    using synchronizer.Context;

    public class GoogleAnalyticsClient : IGoogleAnalyticsClient
    {
        /// <summary>
        /// Computed once, when the type is initialized, from the hash of the hosting site name.
        /// Every anonymous event from the same site in one process therefore carries the same cid.
        /// </summary>
        private static readonly string GoodEnoughCid = string.Concat(HostingEnvironment.SiteName?.GetHashCode());

        [Dependency]
        public Services.IApplicationSettingsService ApplicationSettingsService { get; set; }

        [Dependency]
        public IHttpClientWrapper HttpClientWrapper { get; set; }

        public void SendEvent(string category, string action, string label = null, int? value = null)
        {
            if (!this.ApplicationSettingsService.IsAnalyticsOn)
            {
                return;
            }

            this.Send(PreparePostData(category.ToLowerSafe(), action.ToLowerSafe(), label.ToLowerSafe(), value));
        }

        public void SendEvent(string category, string action, Dictionary<string, string> additionalData, string label = null, int? value = null)
        {
            if (!this.ApplicationSettingsService.IsAnalyticsOn)
            {
                return;
            }

            // The event parameters are built first, and additionalData is combined with them
            // through the Merge helper before sending.
            var commonParams = PreparePostData(category.ToLowerSafe(), action.ToLowerSafe(), label.ToLowerSafe(), value);
            this.Send(commonParams.Merge(additionalData));
        }

        public void SendTimingEvent(string category, string variable, System.TimeSpan timeSpan, string label = null)
        {
            if (!this.ApplicationSettingsService.IsAnalyticsOn)
            {
                return;
            }

            // Duration is sent as whole milliseconds, and the cast truncates: 1234.9 ms is
            // reported as 1234.
            this.Send(PrepareTimingPostData(category.ToLowerSafe(), variable.ToLowerSafe(), (int)timeSpan.TotalMilliseconds, label.ToLowerSafe()));
        }

        /// <summary>
        /// Builds event-hit parameters. The label is added only when non-empty and the value only
        /// when present, so a value of 0 is still sent as "0". Inside an Azure web app, ds=azure is
        /// added to tag the data source.
        /// </summary>
        private static Dictionary<string, string> PreparePostData(string category, string action,
            string label = null, int? value = null)
        {
            var data = new Dictionary<string, string>
                {
                    { "t", "event" },
                    { "ec", category },
                    { "ea", action }
                };
            if (!string.IsNullOrEmpty(label))
            {
                data.Add("el", label);
            }

            if (value != null)
            {
                data.Add("ev", value.ToString());
            }

            const string GaParamKey = "ds";
            const string GaParamValue = "azure";
            if (SynchronizerEnvironment.IsRunningInAzureWebApp())
            {
                data.Add(GaParamKey, GaParamValue);
            }

            return data;
        }

        /// <summary>
        /// Timing counterpart of PreparePostData: utt carries the milliseconds, and utl appears
        /// only for a non-empty label.
        /// </summary>
        private static Dictionary<string, string> PrepareTimingPostData(string timingCategory, string timingVar,
            int timingValue, string timingLabel = null)
        {
            var data = new Dictionary<string, string>
                {
                    { "t", "timing" },
                    { "utc", timingCategory },
                    { "utv", timingVar },
                    { "utt", timingValue.ToString() }
                };
            if (!string.IsNullOrEmpty(timingLabel))
            {
                data.Add("utl", timingLabel);
            }

            if (SynchronizerEnvironment.IsRunningInAzureWebApp())
            {
                data.Add("ds", "azure");
            }

            return data;
        }

        /// <summary>
        /// Reads AnalyticsClientGuid on every call, so a changed setting applies to the next hit.
        /// </summary>
        private Dictionary<string, string> GetCommonAnalyticsParams()
        {
            var commonParams = new Dictionary<string, string>
                {
                    { "v", "1" },
                    { "tid", "UA-00000000-0" },
                    { "cid", this.ApplicationSettingsService.AnalyticsClientGuid }
                };
            return commonParams;
        }

        private void Send(Dictionary<string, string> data)
        {
            // The method group is passed rather than its result, so the configured client id is
            // read at send time.
            this.HttpClientWrapper.PostAsync("http://www.google-analytics.com/collect",
                this.PreparePostDataString(data, this.GetCommonAnalyticsParams));
        }

        public void SendSynchronousAnonymousEvent(string category, string action, string label = null, int? value = null)
        {
            this.SendSync(PreparePostData(category.ToLowerSafe(), action.ToLowerSafe(), label.ToLowerSafe(), value));
        }

        private void SendSync(Dictionary<string, string> data)
        {
            this.HttpClientWrapper.PostSync("http://www.google-analytics.com/collect",
                this.PreparePostDataString(data, this.GetAnonymousCommonAnalyticsParams));
        }

        /// <summary>
        /// Concatenates the hit pairs with the common pairs into one dictionary. ToDictionary
        /// throws ArgumentException if the hit data already holds v, tid or cid. Each pair is then
        /// folded in as &amp;key=value, with only the value URL-encoded. For example, t=event alone
        /// folds to "&amp;t=event", and a label "a b" is encoded as "a+b".
        /// </summary>
        private string PreparePostDataString(
            Dictionary<string, string> postData, 
            System.Func<Dictionary<string, string>> commonParamsFunc)
        {
            var allData = postData
                .Concat(commonParamsFunc())
                .ToDictionary(k => k.Key, v => v.Value)
                .Aggregate(
                    string.Empty,
                    (data, next) => string.Format("{0}&{1}={2}", data, next.Key, HttpUtility.UrlEncode(next.Value)))
                .TrimEnd('&');
            return allData;
        }

        private Dictionary<string, string> GetAnonymousCommonAnalyticsParams()
        {
            var commonParams = new Dictionary<string, string>
                {
                    { "v", "1" },
                    { "tid", "UA-00000000-0" },
                    { "cid", GoodEnoughCid }
                };
            return commonParams;
        }
    }
}
