/*
 * Reads and clears the log, and gets or sets the minimum log4net level by name.
 */
using log4net.Core;
using System.Collections.Generic;

namespace synchronizer.Services
{
    public interface ILogService
    {
        IEnumerable<string> GetLog();

        void Clear();

        Level GetMinLogLevel();

        void SetMinLogLevel(string level);

        IEnumerable<Level> GetAllLogLevels();
    }
}
