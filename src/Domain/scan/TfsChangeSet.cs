/*
 * Turns one changeset or commit from a ChangesetWrapper into a persisted scan record. It keeps the
 * Git SHA or the TFVC number, the author, a capped comment and the UTC date. Issue keys are found
 * by regex in the comment and in each non-null check-in note, and project keys are derived from
 * them. The changes become TfsChange rows, capped at the repository's MaxScannedFiles.
 * SaveToContext then adds the changeset and all its child rows to a scanning context. GetViewUrl
 * and SameAs tell Git from TFVC by whether GitSha is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using Microsoft.TeamFoundation.VersionControl.Client;
using synchronizer.Extensions;

namespace synchronizer.Domain.scan
{
    public class TfsChangeSet
    {
        /// <summary>
        /// Matches a letter, then one or more letters, digits, underscores or backslashes, then a
        /// hyphen and digits. There are no word boundaries. In "Fixes ABC-12 and x-1" only "ABC-12"
        /// matches, because "x" has too few characters before the hyphen.
        /// </summary>
        private const string ISSUE_REGEX = @"[a-zA-Z][a-zA-Z\\_0-9]+-\d+";
        /// <summary>
        /// Group 1 captures the leading key part. Applied to "ABC-12" it yields "ABC".
        /// </summary>
        public const string PROJECT_REGEX = @"([a-zA-Z][a-zA-Z\\_0-9]+)";
        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsChangeSet));

        public TfsChangeSet(TfsRepository repo, ChangesetWrapper changeset)
        {
            // The set removes duplicates, so a key that appears in the comment and again in a note
            // produces only one IssueHit.
            HashSet<string> issueKeys = new HashSet<string>();

            if (changeset.IsGit)
            {
                GitSha = changeset.Sha;
            }
            else
            {
                TfsId = changeset.ChangesetId;
            }

            Author = changeset.Author;
            TfsRepository = repo;
            // A comment longer than 4000 characters becomes its first 3997 characters plus "...",
            // exactly 4000 in all. Issue scanning below reads the full comment, so keys past the
            // cut are still found.
            Comment = changeset.Comment != null ? (changeset.Comment.Length > 4000 ? (changeset.Comment.Substring(0, 3997) + "...") : changeset.Comment) : null;
            Date = changeset.CreationDate.ToUniversalTime();

            var issuesInComment = GetIssues(changeset.Comment);
            // This value is used only in log lines: the first 7 characters of the SHA, or "#" plus
            // the changeset number. A Git SHA must have at least 7 characters here.
            var ID = changeset.IsGit ? GitSha.Substring(0, 7) : "#" + changeset.ChangesetId;
            
            if (issuesInComment != null)
            {
                Log.Debug("Scanning issues in comment of changeset " + ID);
                foreach (string issueKey in issuesInComment)
                {
                    Log.Debug("    found issue " + issueKey + " in comment: " + changeset.Comment);
                    issueKeys.Add(issueKey);
                }
            }

            // This constructor does not chain to the parameterless one, so the lists start as null
            // and are created here.
            if (CheckinNotes == null)
            {
                CheckinNotes = new List<TfsCheckinNote>();
            }
            // Each non-null note is stored as a TfsCheckinNote row and also scanned for issue
            // keys.
            foreach (CheckinNoteFieldValue cnote in changeset.CheckinNote.Values.Where(cnote => cnote != null))
            {
                Log.Debug("Scanning issues in checkin notes of changeset " + ID);
                TfsCheckinNote checkinNote = new TfsCheckinNote(cnote);
                CheckinNotes.Add(checkinNote);
                issuesInComment = GetIssues(cnote.Value);

                if (issuesInComment != null)
                {
                    foreach (string issueKey in issuesInComment)
                    {
                        Log.Debug("    found issue " + issueKey + " in note: " + cnote.Value);
                        issueKeys.Add(issueKey);
                    }
                }
            }

            if (Changes == null)
            {
                Changes = new List<TfsChange>();
            }

            // The repository's GitRepo setting, not the changeset's IsGit flag, decides how the
            // changes are read.
            if (repo.GitRepo)
            {
                addGitChanges(repo, changeset);
            }
            else
            {
                addTfsChanges(repo, changeset);
            }

            var projectKeys = GetProjectKeys(issueKeys);
            if (ProjectHits == null)
            {
                ProjectHits = new List<ProjectHit>();
            }

            // Each distinct project key and each distinct issue key becomes one hit, tagged with
            // the repository Guid.
            foreach (var projectHit in projectKeys.Select(key => new ProjectHit(key, repo.Guid)))
            {
                ProjectHits.Add(projectHit);
            }

            if (IssueHits == null)
            {
                IssueHits = new List<IssueHit>();
            }

            foreach (var issueHit in issueKeys.Select(issueKey => new IssueHit(issueKey, repo.Guid)))
            {
                IssueHits.Add(issueHit);
            }
        }

        /// <summary>
        /// A null context is ignored. The child rows are added before the changeset itself. The
        /// lists must be non-null, which the scanning constructor ensures.
        /// </summary>
        public void SaveToContext(IRepositoryScanningContext context)
        {
            if (context == null)
            {
                return;
            }

            foreach (IssueHit issueHit in IssueHits)
            {
                context.IssueHits.Add(issueHit);
            }

            foreach (ProjectHit projectHit in ProjectHits)
            {
                context.ProjectHits.Add(projectHit);
            }

            foreach (var change in Changes)
            {
                context.Changes.Add(change);
            }

            foreach (TfsCheckinNote checkinNote in CheckinNotes)
            {
                context.CheckinNotes.Add(checkinNote);
            }
            
            context.ChangeSets.Add(this);
        }

        /// <summary>
        /// Lets addChanges treat Git and TFVC changes the same way, while each caller supplies the
        /// matching TfsChange constructor.
        /// </summary>
        private delegate TfsChange ChangeProcessor(object o);

        private void addGitChanges(TfsRepository repo, ChangesetWrapper changeset)
        {
            addChanges(repo, changeset.GitChanges, delegate(object change)
                {
                    return new TfsChange((synchronizer.Models.Git.Change) change, this);
                });
            // This overwrites the count set by addChanges, so Git changesets report GitChangeCount
            // instead of the number of listed changes.
            TotalChanges = changeset.GitChangeCount;
        }
        
        private void addTfsChanges(TfsRepository repo, ChangesetWrapper changeset)
        {
            addChanges(repo, changeset.Changes, delegate(object change)
            {
                return new TfsChange((Change) change, this);
            });
        }

        /// <summary>
        /// The changes are enumerated twice, once by Count and once by the loop. With
        /// MaxScannedFiles 30 and 120 changes, items 0–29 are stored and the 31st returns early.
        /// TotalChanges still reads 120.
        /// </summary>
        private void addChanges(TfsRepository repo, IEnumerable<object> changes, ChangeProcessor changeProcessor)
        {
            int i = 0;
            TotalChanges = changes.Count();
            foreach (var change in changes)
            {
                if (i++ >= repo.MaxScannedFiles)
                {
                    return;
                }

                var changeEntity = changeProcessor(change);
                Changes.Add(changeEntity);
            }
        }

        /// <summary>
        /// Returns null rather than an empty list when the text is null or has no match. Callers
        /// check for null, and the list may contain repeats.
        /// </summary>
        private static IEnumerable<string> GetIssues(string text)
        {
            if (text == null)
            {
                return null;
            }
            
            MatchCollection issueKeys = Regex.Matches(text, ISSUE_REGEX);
            return issueKeys.Count > 0 ? issueKeys.Cast<Match>().Select(match => match.Groups[0].Value).ToList() : null;
        }

        /// <summary>
        /// Returns the distinct prefixes of the issue keys. For example, "ABC-1", "ABC-2" and
        /// "XY-3" give {"ABC", "XY"}.
        /// </summary>
        private IEnumerable<string> GetProjectKeys(IEnumerable<string> issueKeys)
        {
            HashSet<string> projectKeys = new HashSet<string>();

            var projectKeysMatches = issueKeys.Select(issueKey => Regex.Match(issueKey, PROJECT_REGEX)).Where(match => match.Success);
            foreach (var match in projectKeysMatches)
            {
                projectKeys.Add(match.Groups[1].Value);
            }

            return projectKeys;
        }


        public TfsChangeSet() {}

        public int Id { get; set; }

        public long TfsId { get; set; }

        [MaxLength(40)]
        public string GitSha { get; set; }

        public DateTime Date { get; set; }

        [MaxLength(500)]
        public string Author { get; set; }

        public int TotalChanges { get; set; }

        [MaxLength(4000)]
        public string Comment { get; set; }

        public virtual List<TfsCheckinNote> CheckinNotes { get; set; }

        public virtual List<TfsChange> Changes { get; set; }

        public virtual List<IssueHit> IssueHits { get; set; }

        public virtual List<ProjectHit> ProjectHits { get; set; }

        public virtual TfsRepository TfsRepository { get; set; }

        /// <summary>
        /// A changeset counts as Git when GitSha.IsNotEmpty() holds. TFVC changesets leave GitSha
        /// unset.
        /// </summary>
        [NotMapped]
        public bool IsGitChangeSet => GitSha.IsNotEmpty();

        public string GetViewUrl()
        {
            if (TfsRepository.GetViewerUrl() == null)
            {
                return null;
            }

            // The 2010 check runs first, so a 2010 repository always gets the cs.aspx form.
            if (Equals(TfsRepository.Version, TfsRepository.TFS_2010))
            {
                return TfsRepository.GetViewerUrl() + "/cs.aspx?cs=" + TfsId;
            }

            if (IsGitChangeSet)
            {
                return $"{TfsRepository.GetViewerUrl()}/commit/{GitSha}";
            }

            return TfsRepository.GetViewerUrl() + "/changeset/" + TfsId;
        }
        
        /// <summary>
        /// Git changesets compare by exact SHA string and TFVC changesets by number. A Git
        /// changeset and a TFVC changeset never match. The other changeset must not be null.
        /// </summary>
        public bool SameAs(TfsChangeSet other)
        {
            if (IsGitChangeSet != other.IsGitChangeSet)
            {
                return false;
            }

            if (IsGitChangeSet)
            {
                return Equals(GitSha, other.GitSha);
            }

            return TfsId == other.TfsId;
        }
    }
}
