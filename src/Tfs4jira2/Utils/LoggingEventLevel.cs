using System;
using System.Linq;
using log4net.Core;

namespace synchronizer.Tfs4jira2.Utils
{
    /// <summary>
    /// Maps a stored level name back to the log4net level.
    /// </summary>
    public static class LoggingEventLevel
    {
        private static readonly Level[] Levels =
        {
            Level.Off, Level.Emergency, Level.Fatal, Level.Alert, Level.Critical, Level.Severe, Level.Error,
            Level.Warn, Level.Notice, Level.Info, Level.Debug, Level.Fine, Level.Trace, Level.Finer,
            Level.Verbose, Level.Finest, Level.All
        };

        /// <summary>
        /// Case-insensitive; null for an unknown or missing name.
        /// </summary>
        public static Level GetLevelByName(string name)
        {
            return Levels.FirstOrDefault(level => string.Equals(level.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
