/*
 * The export shape of a scanned repository: connection details, a revision window, scan limits,
 * flags, and identifiers for Git repositories.
 */
using System;

namespace synchronizer.Models.Export
{
    public interface ITfsRepositoryExport
    {
        Guid Guid { get; }
        string Url { get; }
        string UserName { get; }
        string Domain { get; }
        string Collection { get; }
        string Folder { get; }
        string Version { get; }
        /// <summary>
        /// The revision bounds are long, while the scan limits below them are int.
        /// </summary>
        long StartRevision { get; }
        long MaxRevision { get; }
        int ScanSize { get; }
        int MaxScannedFiles { get; }
        bool HostedTfs { get; }
        bool Enabled { get; }

        /// <summary>
        /// A flag that marks a Git repository; GitStartDate further down is nullable and may be
        /// absent.
        /// </summary>
        bool GitRepo { get;}

        string GitRepoId { get; }
        
        string GitRepoName { get; }

        string GitProject { get; }

        DateTime? GitStartDate { get; }
    }
}
