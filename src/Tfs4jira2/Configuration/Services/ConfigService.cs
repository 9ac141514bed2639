using System.Configuration;
using synchronizer.Services;

namespace synchronizer.Tfs4jira2.Configuration.Services
{
    /// <summary>
    /// Reads the appSettings of Web.config; a missing or unreadable key gives the default.
    /// </summary>
    public class ConfigService : IConfigService
    {
        public string get(string key, string defaultValue)
        {
            return ConfigurationManager.AppSettings[key] ?? defaultValue;
        }

        public int get(string key, int defaultValue)
        {
            return int.TryParse(ConfigurationManager.AppSettings[key], out var value) ? value : defaultValue;
        }
    }
}
