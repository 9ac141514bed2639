/*
 * Shapes an exported configuration as a version string plus sequences of profile and check-in scan
 * exports. A class-only attribute records a Type as the export type.
 */
using System;
using System.Collections.Generic;

namespace synchronizer.Models.Export
{
    public class ConfigurationExport
    {
        public string SynchronizerVersion { get; set; }
        public IEnumerable<ISyncProfileExport> Profiles { get; set; }
        public IEnumerable<ICheckinsScanConfigExport> CheckinsScanConfigs { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ExportAs : Attribute
    {
        public readonly Type ExportedType;

        public ExportAs(Type type)
        {
            ExportedType = type;
        }
    }
}
