using System;
using System.IO;
using System.Reflection;

namespace synchronizer
{
    /// <summary>
    /// Version data of this build, taken from the assembly: Version is major.minor.build of the
    /// assembly version, BuildNumber its revision and SynchronizerBuildDate (d-MM-yyyy) the date the
    /// assembly file was written. Tfs4JiraOdDeploymentUrl is the base URL of the licence service
    /// for cloud Jira, which no setting changes (the host of the code's other outside services).
    /// </summary>
    public static class BuildInfo
    {
        private static readonly Assembly Assembly = typeof(BuildInfo).Assembly;

        private static readonly Version AssemblyVersion = Assembly.GetName().Version;

        public static string Version
        {
            get { return $"{AssemblyVersion.Major}.{AssemblyVersion.Minor}.{AssemblyVersion.Build}"; }
        }

        public static string BuildNumber
        {
            get { return AssemblyVersion.Revision.ToString(); }
        }

        public static string SynchronizerBuildDate
        {
            get
            {
                var location = Assembly.Location;
                var buildDate = !string.IsNullOrEmpty(location) && File.Exists(location)
                    ? File.GetLastWriteTimeUtc(location)
                    : DateTime.UtcNow;
                return buildDate.ToString("d-MM-yyyy");
            }
        }

        public const string Tfs4JiraOdDeploymentUrl = "https://tfs4jira-maintenance.example";
    }
}
