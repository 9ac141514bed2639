/*
 * Persisted record of a Git commit id in a repository, with flags for whether its details were
 * fetched and for upward scanning.
 */
using System.CodeDom.Compiler;

namespace synchronizer.Domain.scan
{
    public class GitCommitIndexItem
    {
        public int Id { get; set; }
        
        public TfsRepository TfsRepository { get; set; }
        
        public string CommitId { get; set; }
        
        public bool CommitDetailsFetched { get; set; }
        
        public bool UpwardScanning { get; set; }

        public GitCommitIndexItem()
        {
           
        }

        /// <summary>
        /// A new item always starts with CommitDetailsFetched set to false.
        /// </summary>
        public GitCommitIndexItem(TfsRepository tfsRepository, string commitId, bool upward)
        {
            this.TfsRepository = tfsRepository;
            this.CommitId = commitId;
            CommitDetailsFetched = false;
            UpwardScanning = upward;
        }
    }
}
