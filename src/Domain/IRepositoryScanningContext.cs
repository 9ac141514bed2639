/*
 * An Entity Framework context for repository scanning data: scan configurations, repositories,
 * changesets with their check-in notes and changes, issue and project hits, and Git commit index
 * items.
 */
using System;
using System.Data.Entity;
using synchronizer.Domain.scan;

namespace synchronizer.Domain
{
    public interface IRepositoryScanningContext : ISynchronizerContext, IDisposable
    {
        /// <summary>
        /// Only Configs and GitCommitIndexItems have setters; every other set here is a read-only
        /// property.
        /// </summary>
        DbSet<JiraCheckinsScanConfig> Configs { get; set; }

        DbSet<TfsRepository> Repositories { get; }
        
        DbSet<TfsChangeSet> ChangeSets { get; }

        DbSet<TfsCheckinNote> CheckinNotes { get; }

        DbSet<TfsChange> Changes { get; }

        DbSet<IssueHit> IssueHits { get; }
        
        DbSet<ProjectHit> ProjectHits { get; }

        DbSet<GitCommitIndexItem> GitCommitIndexItems { get; set; }
    }
}
