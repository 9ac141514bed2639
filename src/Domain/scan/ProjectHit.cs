/*
 * Persisted record that a changeset mentions a project key in a repository, like IssueHit but with
 * no required fields and no composite index.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using synchronizer.Models.Export;

namespace synchronizer.Domain.scan
{
    public class ProjectHit
    {
        public ProjectHit(string key, Guid guid)
        {
            ProjectKey = key;
            RepositoryGuid = guid;
        }

        public ProjectHit()
        {
        }

        public int Id { get; set; }

        /// <summary>
        /// EF validation rejects keys longer than 256 characters when changes are saved.
        /// </summary>
        [MaxLength(256)]
        public string ProjectKey { get; set; }

        public virtual TfsChangeSet TfsChangeSet { get; set; }

        public Guid RepositoryGuid { get; set; }
    }
}
