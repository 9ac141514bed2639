/*
 * Returns the exported configuration as a Stream for the caller to read.
 */
using System.IO;

namespace synchronizer.Services
{
    public interface IConfigurationExportService
    {
        Stream ExportConfiguration();
    }
}
