/*
 * Contract for reading Git data from a TFS repository: pushes, the commits of a push, commit
 * details, repositories and branches.
 */
using System;
using System.Collections.Generic;
using synchronizer.Domain.scan;
using synchronizer.Models.Git;

namespace synchronizer.Client
{
    public interface ITfsGitClient
    {
        /// <summary>
        /// Pushes can be bounded by date on either side and capped in number; the cap defaults to
        /// int.MaxValue.
        /// </summary>
        IEnumerable<Push> FetchPushesList(TfsRepository tfsRepository, DateTime? newerThan, DateTime? olderThan = null, int pushesLimit = int.MaxValue);
        IEnumerable<Commit> FetchPushCommits(TfsRepository tfsRepository, string pushId);
        Commit FetchCommitDetails(TfsRepository tfsRepository, string commitId);
        Commit FetchCommitDetails(TfsRepository tfsRepository, Commit commit);
        IEnumerable<Repository> FetchRepositories(TfsRepository tfsRepository);
        IEnumerable<Branch> FetchBranchList(TfsRepository tfsRepository);
    }
}
