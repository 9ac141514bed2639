using System;

namespace synchronizer.Context
{
    public static class SynchronizerEnvironment
    {
        /// <summary>
        /// Azure App Service sets WEBSITE_SITE_NAME for every web app it runs; elsewhere it is
        /// unset.
        /// </summary>
        public static bool IsRunningInAzureWebApp()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"));
        }
    }
}
