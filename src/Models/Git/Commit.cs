/*
 * Describes a commit: id, message, committer, author, per-key change counts and the changes
 * themselves. The derived properties read through the optional parts. They give an empty name or
 * default(DateTime) when Committer or Author is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace synchronizer.Models.Git
{
    public class Commit
    {
        public string CommitId;
        public string Comment;
        public Commiter Committer { get; set; }
        public string CommitterName
        {
            get
            {
                if (Committer == null)
                {
                    return "";
                }
                return Committer.Name;
            }
        }
        public Author Author { get; set; }
        public string AuthorName
        {
            get
            {
                return Author == null ? string.Empty : Author.Name;
            }
        }

        public Dictionary<string, int> ChangeCounts { get; set; }

        public IEnumerable<Change> Changes { get; set; }

        public DateTime CommitDate
        {
            get
            {
                if (Committer == null)
                {
                    return default(DateTime);
                }

                return Committer.Date;
            }
        }
        /// <summary>
        /// Sums the counts, so {"edit": 2, "add": 1} gives 3. An empty dictionary gives 0, and
        /// ChangeCounts must be set before this is read.
        /// </summary>
        public int ChangeCount => ChangeCounts.Values.Sum();
    }
}
