/*
 * The export shape that pairs a Jira value with a TFS value, with a flag marking the default
 * mapping.
 */
namespace synchronizer.Models.Export
{
    public interface IValueMappingExport
    {
        string JiraValue { get; }
        string TfsValue { get; }
        bool IsDefault { get; }
    }
}
