/*
 * Presents a TFVC changeset and a Git commit through one shape, with IsGit telling the two apart.
 * The two TFVC constructors fill ChangesetId, Changes and AssociatedWorkItems and leave Sha null.
 * The Git constructor fills Sha, GitChanges and GitChangeCount instead and supplies an empty
 * check-in note. For a Git commit, ChangesetId stays 0 and the TFVC arrays stay null.
 */
using System;
using System.Linq;
using log4net;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.VersionControl.Client;
using synchronizer.Models.Git;
using synchronizer.Services;
using Change = Microsoft.TeamFoundation.VersionControl.Client.Change;

namespace synchronizer.Domain.scan
{
    public class ChangesetWrapper
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (ChangesetWrapper));

        public string Comment { get; private set; }
        public int ChangesetId { get; private set; }
        
        private readonly string author;
        private readonly string committer;

        public bool IsGit { get; private set; }
        public string Sha { get; protected set; }

        /// <summary>
        /// Prefers the author and falls back to the committer when the author is null or empty. For
        /// a TFVC changeset the author is the changeset Owner, so a check-in made on someone's
        /// behalf reports that owner.
        /// </summary>
        public string Author
        {
            get
            {
                return !TFCommonUtil.IsNullOrEmpty(author) ? author : committer;
            }
        }

        public DateTime CreationDate { get; private set; }
        public CheckinNote CheckinNote { get; private set; }
        public AssociatedWorkItemInfo[] AssociatedWorkItems { get; private set; }
        public Change[] Changes { get; private set; }
        public synchronizer.Models.Git.Change[] GitChanges { get; set; }
        public int GitChangeCount { get; set; }

        public ChangesetWrapper(string comment, int changesetId, string committerName, string authorName, DateTime creationDate, CheckinNote checkinNote, AssociatedWorkItemInfo[] associatedWorkItems, Change[] changes)
        {
            Comment = comment;
            ChangesetId = changesetId;
            this.committer = committerName;
            this.author = authorName;
            CreationDate = creationDate;
            CheckinNote = checkinNote;
            AssociatedWorkItems = associatedWorkItems;
            Changes = changes;
            IsGit = false;
        }

        public ChangesetWrapper(Changeset changeset)
        {
            Comment = changeset.Comment;
            ChangesetId = changeset.ChangesetId;
            this.committer = changeset.Committer;
            this.author = changeset.Owner;
            CreationDate = changeset.CreationDate;
            CheckinNote = changeset.CheckinNote;
            AssociatedWorkItems = changeset.AssociatedWorkItems;
            Changes = changeset.Changes;
            IsGit = false;
        }

        public ChangesetWrapper(Commit commit)
        {
            IsGit = true;
            Sha = commit.CommitId;
            Comment = commit.Comment;
            this.committer = commit.CommitterName;
            this.author = commit.AuthorName;
            CreationDate = commit.CommitDate;
            // ToArray copies the change list, so later edits to the commit's list do not alter
            // this wrapper.
            GitChanges = commit.Changes.ToArray();
            GitChangeCount = commit.ChangeCount;
            // An empty note keeps CheckinNote non-null for Git commits, as it is for changesets.
            CheckinNote = new CheckinNote(new CheckinNoteFieldValue[0]);
        }
    }
}
