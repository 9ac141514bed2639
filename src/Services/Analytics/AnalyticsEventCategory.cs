/*
 * Holds the category strings that the analytics services pass as the first argument to the
 * client's SendEvent and SendTimingEvent calls.
 */
namespace synchronizer.Services.Analytics
{
    public class AnalyticsEventCategory
    {
        public const string Synchronisation = "synchronization";

        public const string SynchronisationError = "synchronization error";

        public const string ProfileConfiguration = "profile configuration";

        public const string AzureErrors = "azure errors";

        public const string SUPPORT = "support";
    }
}
