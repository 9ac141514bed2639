/*
 * Reconciles comments between a Jira issue and a TFS work item in whichever directions the
 * profile's comment sync flags allow. It uses a stored list of pairs that links a Jira comment id
 * (Key) to a TFS comment revision (Value). SynchronizeComments loads those pairs and posts each
 * unpaired, non-referential TFS comment to Jira, appending a new pair for each one posted. It then
 * queues each unpaired Jira comment on the work item's comment collection. SaveWorkItemComments
 * creates the queued comments in TFS, their results become further pairs, and the union is saved
 * back through the Jira service. Per-comment failures are logged and skipped, while a
 * SynchronizationException escapes to the caller.
 */
using log4net;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;
using synchronizer.Tfs4jira2.Synchronization;
using synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.RichTextCaster;
using synchronizer.Tfs4jira2.Synchronization.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Web.WebPages;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Services
{
    public class CommentSynchronizationService : ICommentSynchronizationService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(CommentSynchronizationService));
        /// <summary>
        /// Upper bound on Jira comments when Jira-to-TFS sync is on; an issue above it fails the
        /// whole comment sync with a SynchronizationException.
        /// </summary>
        private const int COMMENTS_COUNT_LIMIT = 1000;

        private readonly IJiraService jiraService;
        /// <summary>
        /// Supplies the TFS comment rich-text caster used in both directions: TFS text to an
        /// intermediate raw value when posting to Jira, and an intermediate value to TFS form when
        /// queuing Jira comments.
        /// </summary>
        private readonly RichTextCasterFactory richTextCaster = new RichTextCasterFactory();

        public CommentSynchronizationService(IJiraService jiraService)
        {
            // Rejects a null service at construction so the failure shows up here rather than in
            // the middle of a sync.
            if (jiraService == null)
            {
                throw new ArgumentNullException(nameof(jiraService));
            }

            this.jiraService = jiraService;
        }

        /// <summary>
        /// Gets comments from Jira issue and workitem, downloads comments that are missing in workitem, upload comments missing in issue.
        /// Saves comment <-> revision mapping.
        /// Sends to Jira only comments added with Sync URL.
        /// Sends to TFS only comments without Sync URL.
        /// </summary>
        public void SynchronizeComments(JiraIssueModel jiraIssueModel, IItem workItem, SynchronizationContext context,
            CancellationToken cancellationToken)
        {
            string issueKey = jiraIssueModel.IssueKey;
            // Set when an unpaired TFS comment is handed to SaveTfsCommentToJira; it refers to the
            // same list object as mappings, so pairs appended there are visible to the catch block
            // even if a later step throws.
            List<KeyValuePair<int, int>> mappingsWithPostedComments = null;

            try
            {
                // With no direction enabled, this returns before any mapping or Jira call.
                if (context.SyncProfile.CommentSyncDirection == SyncDirection.None)
                {
                    return;
                }

                // May throw an Exception
                var mappings = jiraService.GetCommentMappingFor(issueKey, context.SyncProfile);
                bool commentsChanged = false;

                // Fetched before either pass, so the comment-count limit is checked before
                // anything is posted to Jira.
                List<JToken> jiraCommentsList = GetJiraCommentsListFromIssue(jiraIssueModel, context);
                // Each direction is a separate flag bit, so a profile with both bits set runs both
                // passes in this order: TFS to Jira, then Jira to TFS.
                if ((context.SyncProfile.CommentSyncDirection & SyncDirection.TfsToJira) != 0)
                {
                    //foreach tfs comment check for each if it was unsaved
                    foreach (Comment workItemComment in workItem.CommentCollection)
                    {
                        // Referential comments are neither posted nor paired.
                        if (workItemComment.IsReferentialComment)
                        {
                            continue;
                        }

                        // A TFS comment counts as synced when its revision appears as any pair's
                        // Value.
                        if (!IsTfsCommentMapped(workItemComment, mappings))
                        {
                            SaveTfsCommentToJira(workItemComment, workItem, jiraIssueModel, mappings, context);
                            mappingsWithPostedComments = mappings;
                            commentsChanged = true;
                        }
                    }
                }

                if ((context.SyncProfile.CommentSyncDirection & SyncDirection.JiraToTfs) != 0)
                {
                    //foreach jira comment check for each if it was unsaved
                    foreach (var jiraComment in jiraCommentsList)
                    {
                        // A Jira comment counts as synced when its id appears as any pair's Key;
                        // the pairs added for comments posted from TFS keep those comments from
                        // being copied back on later runs.
                        if (!IsJiraCommentMapped(jiraComment, mappings))
                        {
                            Log.Debug("jira: " + jiraComment["id"].Value<string>() + " (" + jiraComment["author"]["name"].Value<string>() + "): " +
                                      jiraComment["body"].Value<string>());
                            SaveJiraCommentToTfs(issueKey, jiraComment, workItem, context, cancellationToken);
                            commentsChanged = true;
                        }
                    }
                }

                // commentsChanged is also set when only the TFS-to-Jira pass did work, so
                // CreateComments is still called then; Union drops duplicate pairs before saving.
                if (commentsChanged)
                {
                    var newMappings = SaveWorkItemComments(workItem, context, cancellationToken);
                    jiraService.SaveCommentMappingFor(issueKey, mappings.Union(newMappings), context.SyncProfile);
                }
            }
            catch (SynchronizationException)
            {
                // Lets the comment-limit error from GetJiraCommentsListFromIssue reach the caller
                // instead of being swallowed below.
                throw; // Rethrow exception without changing it
            }
            catch (Exception ex)
            {
                // Any other failure is logged and swallowed, and no pairs from queued Jira
                // comments are saved on this path.
                Log.Warn($"Failed to synchronize comments for issue {issueKey} and work item #{workItem.Id}");
                Log.Debug(ex.Message, ex);

                // Keep the pairs of comments already posted to Jira so they are not posted again.
                if (mappingsWithPostedComments != null)
                {
                    // A failure while saving is only logged, so it does not replace the original
                    // error.
                    try
                    {
                        jiraService.SaveCommentMappingFor(issueKey, mappingsWithPostedComments, context.SyncProfile);
                    }
                    catch (Exception saveEx)
                    {
                        Log.Debug(saveEx.Message, saveEx);
                    }
                }
            }
        }

        /// <summary>
        /// Blocks on the TFS sink's asynchronous CreateComments, which creates the comments queued
        /// on the work item. Each result that carries a source identifier becomes a pair of that
        /// identifier (Key, the side IsJiraCommentMapped checks) and the created comment's
        /// identifier.
        /// </summary>
        private IEnumerable<KeyValuePair<int, int>> SaveWorkItemComments
            (IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var newMappings = context.TfsConnector.GetItemsSink().CreateComments(workItem, context, cancellationToken)
                .ConfigureAwait(false).GetAwaiter().GetResult()
                .Where(createCommentResult => createCommentResult.CommentToCreate.SourceCommentIdentifier != null) //drop comments without source identifier
                .Select(createCommentsResult => new KeyValuePair<int, int>(createCommentsResult.CommentToCreate.SourceCommentIdentifier.Value, createCommentsResult.CreatedCommentIdentifier));
            // Where and Select are deferred; they run when the caller unions and saves the pairs.
            return newMappings;
        }

        /// <summary>
        /// Materializes the issue's comments once and enforces COMMENTS_COUNT_LIMIT only when
        /// Jira-to-TFS sync is on.
        /// </summary>
        private List<JToken> GetJiraCommentsListFromIssue
            (JiraIssueModel jiraIssueModel, SynchronizationContext context)
        {
            string issueKey = jiraIssueModel.IssueKey;
            List<JToken> jiraCommentsList = jiraIssueModel.GetCommentsAsJToken().ToList();
            int commentsCount = jiraCommentsList.Count;
            Log.DebugFormat("JIRA issue {0} has {1} comment(s)", issueKey, commentsCount);

            // Example: 1000 comments pass and 1001 throw; with only TFS-to-Jira enabled, even 5000
            // pass.
            if ((context.SyncProfile.CommentSyncDirection & SyncDirection.JiraToTfs) != 0 &&
                commentsCount > COMMENTS_COUNT_LIMIT)
            {
                throw new SynchronizationException($"JIRA issue {issueKey} has over {COMMENTS_COUNT_LIMIT} comments. Comments will not be synchronized.", SynchronizationDirection.JiraToTfs);
            }

            return jiraCommentsList;
        }

        /// <summary>
        /// Posts one TFS comment to Jira and appends the pair (new Jira comment id, TFS revision)
        /// to the caller's mappings list. Blank comments, and comments that are empty after
        /// conversion, are skipped without a pair. Any error is logged and swallowed, so
        /// SynchronizeComments keeps going.
        /// </summary>
        private void SaveTfsCommentToJira
            (Comment tfsComment, IItem workItem, JiraIssueModel jiraIssueModel, List<KeyValuePair<int, int>> mappings, SynchronizationContext context)
        {
            try
            {
                // Link back to the work item in the TFS web UI, built from the profile's TFS URL
                // and collection.
                string tfsUri = $"{context.SyncProfile.TfsUrl}/web/wi.aspx?pcguid={context.SyncProfile.TfsCollection}&id={workItem.Id}";

                string tfsCommentFooter = $"\n\nAdded in [TFS|{tfsUri}] by {tfsComment.Author}";

                string jiraIssueKey = jiraIssueModel.IssueKey;
                string tfsCommentValue = tfsComment.Text;
                if (string.IsNullOrWhiteSpace(tfsCommentValue))
                {
                    return;
                }

                // Converts TFS rich text to the intermediate raw value posted as the Jira body;
                // the footer is passed to AddComment separately.
                string jiraCommentValueWithFooter = this.richTextCaster.GetTfsCommentsRichTextCaster().TfsValueToIntermediateValue(tfsCommentValue).RawValue;
                if (jiraCommentValueWithFooter.IsEmpty())
                {
                    return;
                }

                Log.Debug($"Adding comment to JIRA issue {jiraIssueKey} from wi #{workItem.Id} revision {tfsComment.Revision}");
                int jiraCommentId = jiraService.AddComment(jiraIssueKey, jiraCommentValueWithFooter, tfsCommentFooter, context.SyncProfile);

                // Appending to the shared list makes the pair visible both to later
                // IsTfsCommentMapped checks and to the catch block in SynchronizeComments.
                mappings.Add(new KeyValuePair<int, int>(jiraCommentId, tfsComment.Revision));
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to save TFS comment to JIRA", ex);
            }
        }

        /// <summary>
        /// Queues one Jira comment on the work item's comment collection as HTML with a footer;
        /// nothing reaches TFS until SaveWorkItemComments runs. A blank body, an id that int.Parse
        /// rejects, or any other error skips the comment, and errors are only logged.
        /// </summary>
        private void SaveJiraCommentToTfs
            (string issueKey, JToken comment, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(comment["body"].Value<string>()))
                {
                    return;
                }

                string commentValueWithResolvedUsersEmails = this.GetEnrichedCommentBody(comment, cancellationToken);

                var jiraCommentId = int.Parse(comment["id"].Value<string>());
                var jiraCommentAuthor = comment["author"]["name"].Value<string>();
                var jiraCommentAuthorDisplayName = comment["author"]["displayName"].Value<string>();

                var jiraBrowseUri = context.SyncProfile.JiraUrl;
                var commentLink =
                    $"{jiraBrowseUri}/browse/{issueKey}?focusedCommentId={jiraCommentId}&page=com.atlassian.jira.plugin.system.issuetabpanels:comment-tabpanel#comment-{jiraCommentId}";

                Log.Debug($"Adding comment to TFS workitem #{workItem.Id} from JIRA issue {issueKey} comment #{jiraCommentId}");

                // The author name is URL-escaped for the profile link, with a null name becoming
                // empty, and the display name is HTML-encoded, because the result is HTML text for
                // TFS.
                var footer =
                    $"{commentValueWithResolvedUsersEmails}<br>Comment Added in <a href=\"{commentLink}\">JIRA</a> by <a href=\"{jiraBrowseUri}/secure/ViewProfile.jspa?name={Uri.EscapeDataString(jiraCommentAuthor ?? string.Empty)}\">{System.Net.WebUtility.HtmlEncode(jiraCommentAuthorDisplayName)}</a>";

                // The parsed Jira id travels with the queued comment; SaveWorkItemComments pairs
                // results by their source identifier and drops those without one.
                workItem.CommentCollection.Add(new CommentToCreate(int.Parse(comment["id"].Value<string>()), footer));
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to add JIRA comment to TFS workitem comments collection", ex);
            }
        }

        /// <summary>
        /// Wraps the raw Jira body as both the single value and the rendered text of an
        /// intermediate value, then lets the TFS comment caster produce the TFS form, passing on
        /// the cancellation token.
        /// </summary>
        private string GetEnrichedCommentBody(JToken comment, CancellationToken cancellationToken)
        {
            IntermediateFieldValue intermediateFieldValue = IntermediateFieldValue.IntermediateFieldValueWithRendered(
                new List<string>()
                {
                    comment["body"].Value<string>(),
                },
                comment["body"].Value<string>());

            string commentValueWithResolvedUsersEmails =
                this.richTextCaster.GetTfsCommentsRichTextCaster().IntermediateValueToTfsValue(intermediateFieldValue, cancellationToken).ToString();
            return commentValueWithResolvedUsersEmails;
        }

        /// <summary>
        /// Linear scan on the Value side. Example: pairs (101, 7) and (102, 9) mark revisions 7 and
        /// 9 as synced, so a comment at revision 8 is posted.
        /// </summary>
        private bool IsTfsCommentMapped(Comment tfsComment, List<KeyValuePair<int, int>> mappings)
        {
            foreach (KeyValuePair<int, int> mapping in mappings)
            {
                if (mapping.Value == tfsComment.Revision)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Linear scan on the Key side after parsing the id. A non-numeric id throws here, outside
        /// any per-comment catch, and ends the whole sync through the outer handler. Example: id
        /// "102" with pair (102, 9) counts as synced.
        /// </summary>
        private bool IsJiraCommentMapped(JToken comment, List<KeyValuePair<int, int>> mappings)
        {
            var jiraCommentId = int.Parse(comment["id"].Value<string>());
            foreach (KeyValuePair<int, int> mapping in mappings)
            {
                if (mapping.Key == jiraCommentId)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
