/*
 * Persisted record that a changeset mentions an issue key in a given repository.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using synchronizer.Models.Export;

namespace synchronizer.Domain.scan
{
    public class IssueHit
    {
        public int Id { get; set; }

        /// <summary>
        /// IssueKey and RepositoryGuid form the composite index IX_IssueKey_Repo in that column
        /// order, which serves lookups by key and then by repository.
        /// </summary>
        [Index("IX_IssueKey_Repo", 1), Required, MaxLength(255)]
        public string IssueKey { get; set; }

        [Required]
        public virtual TfsChangeSet TfsChangeSet { get; set; }

        [Index("IX_IssueKey_Repo", 2), Required]
        public Guid RepositoryGuid { get; set; }

        public IssueHit(string issueKey, Guid guid)
        {
            IssueKey = issueKey;
            RepositoryGuid = guid;
        }

        public IssueHit()
        {

        }
    }
}
