/*
 * Comment read from TFS, built from plain text, from a work item comment, or from a revision's
 * history, revision number and changed-by fields.
 */
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Comments;

namespace synchronizer.Connectors.Tfs.Models
{
    public class TfsComment: Comment
    {
        /// <summary>
        /// A comment counts as referential when its text begins with the ##TFS4JIRA_ marker, and
        /// the check is case-sensitive.
        /// </summary>
        public override bool IsReferentialComment => Text.StartsWith("##TFS4JIRA_");

        /// <summary>
        /// Only the text is set; author stays null and revision stays 0.
        /// </summary>
        public TfsComment(string text)
        {
            Text = text;
        }

        public TfsComment(WorkItemComment comment)
        {
            Text = comment.Text;
            Revision = comment.Revision;
            Author = comment.RevisedBy.DisplayName;
        }

        public TfsComment(IRevision revision)
        {
            Text = revision.GetFieldValueOrDefault<string>("System.History");
            Revision = revision.GetFieldValueOrDefault<int>("System.Rev");
            Author = revision.GetFieldValueOrDefault<string>("System.ChangedBy");
        }
    }
}
