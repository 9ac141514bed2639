/*
 * The export shape of a check-in scan configuration: its GUID, its Jira URL and its repository
 * configurations.
 */
using System.Collections.Generic;
using synchronizer.Domain.scan;

namespace synchronizer.Models.Export
{
    public interface ICheckinsScanConfigExport
    {
        System.Guid Guid { get; }
        string JiraUrl { get; }
        List<TfsRepository> RepoConfigs { get; }
    }
}
