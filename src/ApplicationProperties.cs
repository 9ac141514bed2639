/*
 * Holds the Google Analytics collection endpoint and tracking id as constants.
 */
namespace synchronizer
{
    public static class ApplicationProperties
    {
        public const string GoogleAnalyticsUrl = "http://www.google-analytics.com/collect";
        public const string GoogleAnalyticsId = "UA-00000000-0";
    }
}
