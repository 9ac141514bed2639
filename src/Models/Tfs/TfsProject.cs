/*
 * Wraps a TFS Project and exposes its Guid and Id as overridable properties.
 */
using System;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace synchronizer.Models.Tfs
{
    public class TfsProject
    {
        private readonly Project project;

        public TfsProject(Project project)
        {
            this.project = project;
        }
        public TfsProject()
        {
            
        }

        public virtual Guid Guid => project.Guid;
        public virtual int Id => project.Id;
    }
}
