/*
 * Reads a configuration value by key with a fallback default, with overloads for strings and ints.
 */
namespace synchronizer.Services
{
    public interface IConfigService
    {
        string get(string key, string defaultValue);

        int get(string key, int defaultValue);
    }
}
