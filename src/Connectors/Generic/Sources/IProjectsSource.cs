/*
 * Lists every project, or finds a single project by its string Id.
 */
using System.Collections.Generic;
using synchronizer.Connectors.Generic.Models;

namespace synchronizer.Connectors.Generic.Sources
{
    public interface IProjectsSource
    {
        IEnumerable<IProject> GetProjects();
        IProject GetProjectById(string projectIdToFind);
    }
}
