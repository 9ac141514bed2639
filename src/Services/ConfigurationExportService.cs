/*
 * Builds a JSON snapshot of all sync profiles and repository-scan configs, plus a version string,
 * and returns it as a stream positioned at its start. ExportContractResolver camel-cases property
 * names and, for types marked with ExportAs, takes the property list from the type that attribute
 * names. One serializer is built in the static constructor and shared by every call.
 * ExportConfiguration loads both lists through contexts from SyncProfileService, so that property
 * must be injected by Unity before the first call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using synchronizer.Models.Export;

namespace synchronizer.Services
{
    public class ExportContractResolver : CamelCasePropertyNamesContractResolver
    {
        /// <summary>
        /// When the type or one of its base types carries ExportAs (the lookup inherits), the
        /// member list comes from ExportedType instead of the runtime type.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization memberSerialization)
        {
            var exportAs = System.Attribute.GetCustomAttribute(type, typeof(ExportAs), true) as ExportAs;
            if (exportAs == null)
            {
                return base.CreateProperties(type, memberSerialization);
            }
            return base.CreateProperties(exportAs.ExportedType, memberSerialization);
        }
    }

    public class ConfigurationExportService : IConfigurationExportService
    {
        [Dependency]
        public ISyncProfileService SyncProfileService { get; set; }

        private IEnumerable<Domain.Entity.SyncProfile> GetSyncProfiles()
        {
            using (var context = SyncProfileService.GetContext<Domain.ISynchronizationProfileContext>())
            {
                // ToList runs the query while the context is still open; a lazy sequence would be
                // enumerated only after the context is disposed.
                return context.Profiles.ToList();
            }
        }

        private IEnumerable<Domain.scan.JiraCheckinsScanConfig> GetCheckinsScanConfigs()
        {
            using (var context = SyncProfileService.GetContext<Domain.IRepositoryScanningContext>())
            {
                return context.Configs.ToList();
            }
        }

        private static readonly JsonSerializer _serializer;

        static ConfigurationExportService()
        {
            var serializer = new JsonSerializer();
            serializer.ContractResolver = new ExportContractResolver();
            // Enums are written as their names rather than as numbers.
            serializer.Converters.Add(new StringEnumConverter { });
            _serializer = serializer;
        }
        public Stream ExportConfiguration()
        {
            var output = new MemoryStream();
            // The writer is not disposed, because disposing it would also close the MemoryStream
            // that is returned.
            var streamer = new StreamWriter(output);
            var configurationExport = new ConfigurationExport
            {
                SynchronizerVersion = $"{BuildInfo.Version} ({BuildInfo.BuildNumber})",
                Profiles = GetSyncProfiles(),
                CheckinsScanConfigs = GetCheckinsScanConfigs()
            };
            _serializer.Serialize(streamer, configurationExport);
            // Flush moves the buffered text into the MemoryStream, and resetting Position lets the
            // caller read from the first byte; the caller owns the stream.
            streamer.Flush();
            output.Position = 0;
            return output;
        }
    }
}
