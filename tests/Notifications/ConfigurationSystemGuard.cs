using System.Configuration;
using System.Reflection;
using System.Web;

namespace synchronizer.Tests
{
    /// <summary>
    /// Under Mono the first use of System.Web's HttpUtility (or HostingEnvironment) swaps
    /// ConfigurationManager over to the web configuration system, which in the test runner's
    /// AppDomain no longer sees the test assembly's config: connection strings and appSettings
    /// vanish for every later test. Before any test runs, this lets the swap happen once and puts
    /// the test configuration back.
    /// </summary>
    internal static class ConfigurationSystemGuard
    {
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void KeepTheTestConfiguration()
        {
            var field = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            if (field == null)
            {
                return; // not Mono
            }

            var unused = ConfigurationManager.AppSettings;
            var testConfiguration = field.GetValue(null);
            HttpUtility.HtmlDecode(string.Empty);
            field.SetValue(null, testConfiguration);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>The attribute the C# compiler looks for; .NET Framework 4.8 does not define it.</summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
