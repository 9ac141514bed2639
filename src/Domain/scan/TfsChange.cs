/*
 * Records one file or folder change inside a scanned changeset. It is built from either a TFVC
 * Change or a Git change, and its change kind is collapsed into a single flag value. The URL
 * methods reach the repository through the owning TfsChangeSet, so that reference must be set. The
 * parameterized constructors set it. For TFS 2010 they build query-string pages keyed by ItemId.
 * For other versions they go through GetUrl, which uses a changeset or commit address with the
 * URL-encoded path in the fragment.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web;
using Microsoft.TeamFoundation.VersionControl.Client;
using synchronizer.Extensions;
using ItemType = Microsoft.TeamFoundation.VersionControl.Client.ItemType;

namespace synchronizer.Domain.scan
{
    public class TfsChange
    {
        /// <summary>
        /// These are powers of two: ADD = 1, EDIT = 2, up to SOURCE_RENAME = 1024, and UNKNOWN = 0.
        /// ToChangeType returns just one of them, so Type never holds a combination.
        /// </summary>
        public const int ADD = 0x01 << 0;
        public const int EDIT = 0x01 << 1;
        public const int ENCODING = 0x01 << 2;
        public const int RENAME = 0x01 << 3;
        public const int DELETE = 0x01 << 4;
        public const int UNDELETE = 0x01 << 5;
        public const int BRANCH = 0x01 << 6;
        public const int MERGE = 0x01 << 7;
        public const int LOCK = 0x01 << 8;
        public const int ROLLBACK = 0x01 << 9;
        public const int SOURCE_RENAME = 0x01 << 10;
        public const int UNKNOWN = 0;

        public TfsChange(Change change, TfsChangeSet changeSet)
        {
            ItemId = change.Item.ItemId;
            IsFile = change.Item.ItemType.Equals(ItemType.File);
            Path = change.Item.ServerItem;
            Type = ToChangeType(change.ChangeType);

            TfsChangeSet = changeSet;
        }
        
        /// <summary>
        /// ItemId is not set for Git changes and stays 0.
        /// </summary>
        public TfsChange(synchronizer.Models.Git.Change change, TfsChangeSet changeSet)
        {
            IsFile = change.Item.Type == synchronizer.Models.Git.Item.GitItemType.Blob;
            Path = change.Item.Path;
            Type = ToChangeType(change.ChangeType);
            
            TfsChangeSet = changeSet;
        }

        public TfsChange() {}

        public int Id { get; set; }

        [MaxLength(4000)]
        public string Path { get; set; }
        public long ItemId { get; set; }

        public int Type { get; set; }

        public bool IsFile { get; set; }


        public virtual TfsChangeSet TfsChangeSet { get; set; }


        /// <summary>
        /// Returns null when the viewer URL is null, empty or only whitespace. For example, on TFS
        /// 2010 with ItemId 42 the result is "{viewer}/view.aspx?item=42".
        /// </summary>
        public string GetViewUrl()
        {
            var tfsViewerUrl = TfsChangeSet.TfsRepository.GetViewerUrl();
            if (tfsViewerUrl == null || tfsViewerUrl.Trim().Length == 0)
            {
                return null;
            }

            if (Equals(TfsChangeSet.TfsRepository.Version, TfsRepository.TFS_2010))
            {
                return string.Concat(tfsViewerUrl, "/view.aspx?item=", ItemId);
            }

            return GetUrl("contents");
        }

        public string GetDiffUrl()
        {
            var tfsViewerUrl = TfsChangeSet.TfsRepository.GetViewerUrl();
            if (tfsViewerUrl == null)
            {
                return null;
            }

            if (Equals(TfsChangeSet.TfsRepository.Version, TfsRepository.TFS_2010))
            {
                // Both sides of the diff use the same ItemId. The changeset number goes into ocs
                // with a "P" prefix and into mcs as it is.
                return tfsViewerUrl + "/diff.aspx?oitem=" + ItemId + "&ocs=P" + TfsChangeSet.TfsId + "&mitem=" + ItemId +
                       "&mcs=" + TfsChangeSet.TfsId;
            }

            return GetUrl("compare");
        }

        public string GetHistoryUrl()
        {
            var tfsViewerUrl = TfsChangeSet.TfsRepository.GetViewerUrl();
            if (tfsViewerUrl == null)
            {
                return null;
            }

            if (Equals(TfsChangeSet.TfsRepository.Version, TfsRepository.TFS_2010))
            {
                return tfsViewerUrl + "/history.aspx?item=" + ItemId;
            }

            // Hosted Git history is passed through the query string, with "GC" before the SHA,
            // rather than through the commit fragment form used by GetUrl.
            if (TfsChangeSet.IsGitChangeSet && TfsChangeSet.TfsRepository.HostedTfs)
            {
                return $"{tfsViewerUrl}?version=GC{TfsChangeSet.GitSha}&path={HttpUtility.UrlEncode(Path)}&_a=history";
            }

            return GetUrl("history");
        }

        /// <summary>
        /// HttpUtility.UrlEncode turns "/" into "%2f" and spaces into "+". For a Git commit abc123
        /// with path "/src/a b.cs" and "contents", the result is
        /// "{viewer}/commit/abc123#path=%2fsrc%2fa+b.cs&amp;_a=contents".
        /// </summary>
        private string GetUrl(string urlType)
        {
            var tfsViewerUrl = TfsChangeSet.TfsRepository.GetViewerUrl();
            if (TfsChangeSet.IsGitChangeSet)
            {
                return $"{tfsViewerUrl}/commit/{TfsChangeSet.GitSha}#path={HttpUtility.UrlEncode(Path)}&_a={urlType}";
            }

            return $"{tfsViewerUrl}/changeset/{TfsChangeSet.TfsId}#path={HttpUtility.UrlEncode(Path)}&_a={urlType}";
        }

        /// <summary>
        /// The order of the checks sets the priority when several flags are present. Branch|Edit
        /// becomes BRANCH, Merge|Edit becomes MERGE and Add|Edit becomes ADD. A value with none of
        /// the tested flags, such as Encoding alone, becomes UNKNOWN.
        /// </summary>
        private static int ToChangeType(ChangeType type)
        {
            if ((type & ChangeType.Branch) != 0)
            {
                return BRANCH;
            }

            if ((type & ChangeType.Merge) != 0)
            {
                return MERGE;
            }

            if ((type & ChangeType.Add) != 0)
            {
                return ADD;
            }

            if ((type & ChangeType.Edit) != 0)
            {
                return EDIT;
            }

            if ((type & ChangeType.Rename) != 0)
            {
                return RENAME;
            }

            if ((type & ChangeType.Delete) != 0)
            {
                return DELETE;
            }

            if ((type & ChangeType.Undelete) != 0)
            {
                return UNDELETE;
            }

            if ((type & ChangeType.Lock) != 0)
            {
                return LOCK;
            }

            if ((type & ChangeType.Rollback) != 0)
            {
                return ROLLBACK;
            }

            if ((type & ChangeType.SourceRename) != 0)
            {
                return SOURCE_RENAME;
            }

            return UNKNOWN;
        }
    }
}
