/*
 * Copies attachments between a Jira issue and its paired TFS work item, one direction per public
 * entry point, each gated by a bit of the profile's AttachmentMappingMode. An attachment counts as
 * already present on the other side when one there has an equal name and size. Each missing one is
 * downloaded into a shared cache folder under the system temp path, uploaded, and its cached file
 * deleted. A failure on a single attachment is logged and skipped so the rest still run, while any
 * other failure is rethrown wrapped with the issue key and work item id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using log4net;
using synchronizer.Connectors.Generic.Models.Attachments;
using synchronizer.Connectors.Jira.Models;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Tfs4jira2.Utils;
using IItem = synchronizer.Connectors.Generic.Models.IItem;
using SynchronizationContext = synchronizer.Tfs4jira2.Synchronization.SynchronizationContext;

namespace synchronizer.Tfs4jira2.Services.Attachments
{
    public partial class AttachmentSynchronizationService : IAttachmentSynchronizationService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AttachmentSynchronizationService));
        private static readonly char[] ForbiddenFileNameChars = Path.GetInvalidFileNameChars();

        /// <summary>
        /// Logs only when at least one attachment was handed on; the original exception is kept as
        /// the inner exception of the wrapper.
        /// </summary>
        public void SynchronizeAttachmentsToTfs(JiraIssueModel issue, IItem workItem,
            SynchronizationContext context, long attachmentSizeLimit, CancellationToken cancellationToken)
        {
            var issueKey = issue.IssueKey;

            try
            {
                var jiraAttachmentsSynchronizedToTfs = SyncAttachmentsFromJiraToTfs(
                    workItem, issue, context, attachmentSizeLimit, cancellationToken);

                if (jiraAttachmentsSynchronizedToTfs > 0)
                    Log.Info($"Synchronized TFS work item #{workItem.Id} attachments with data from Jira issue {issueKey}");
            }
            catch (Exception e)
            {
                throw new Exception($"Error synchronizing TFS work item #{workItem.Id} attachments with data from Jira issue {issueKey}", e);
            }
        }

        /// <summary>
        /// The wrapping message also carries the work item's type name and state, which are read
        /// only when the exception is built.
        /// </summary>
        public void SynchronizeAttachmentsToJira(JiraIssueModel issue, IItem workItem, SynchronizationContext context, CancellationToken cancellationToken)
        {
            var issueKey = issue.IssueKey;
            try
            {
                var tfsAttachmentsSynchronizedToJira = SyncAttachmentsFromTfsToJira(issue, workItem, context.SynchronizationProfile);

                if (tfsAttachmentsSynchronizedToJira > 0)
                    Log.Info($"Synchronized Jira issue {issueKey} attachments with data from TFS work item #{workItem.Id}");
            }
            catch (Exception e)
            {
                throw new Exception($"Error synchronizing Jira issue {issueKey} attachments with data from TFS work item #{workItem.Id} " +
                    $"of {workItem.TypeName} type which is in {workItem.State} state.", e);
            }
        }

        /// <summary>
        /// Returns how many missing Jira attachments were handed to PostAttachmentToTfs. That count
        /// includes ones whose post failed, because PostAttachmentToTfs logs and swallows its own
        /// errors.
        /// </summary>
        private static int SyncAttachmentsFromJiraToTfs(IItem workItem, JiraIssueModel issue,
            SynchronizationContext context, long attachmentSizeLimit, CancellationToken cancellationToken)
        {
            // Bit test: if the mode holds only the TfsAttachmentsIntoJira flag, the AND with
            // JiraAttachmentsIntoTfs is 0 and nothing moves in this direction.
            if ((context.SyncProfile.AttachmentMappingMode &
                 (int) AttachmentMappingMode.JiraAttachmentsIntoTfs) == 0)
            {
                Log.Debug($"Not syncing attachments for pair #{workItem.Id} - {issue.IssueKey} - not configured");
                return 0;
            }

            Log.Debug($"Syncing attachments for pair #{workItem.Id} - {issue.IssueKey}");

            // Materialized once because the list is enumerated twice, first by the logging pass
            // and then by the missing-attachment query.
            var attachmentsInJiraIssue = issue.Attachments.ToList();

            LogJiraAttachments(attachmentsInJiraIssue);

            // The query is lazy, so size warnings and the comparison with the work item's
            // attachments happen while the loop below iterates.
            var attachmentsToSynchronize = FindAttachmentsMissingInTfs(workItem, attachmentSizeLimit, attachmentsInJiraIssue);

            var synchronizedAttachments = 0;

            foreach (var attachment in attachmentsToSynchronize)
            {
                Log.Debug($"        syncing attachment {attachment.Name}");
                PostAttachmentToTfs(workItem, attachment, context, cancellationToken);
                synchronizedAttachments++;
            }

            Log.Debug($"    synced {synchronizedAttachments} attachments");

            return synchronizedAttachments;
        }

        /// <summary>
        /// Name equality uses string.Equals, which is ordinal and case-sensitive, so a renamed or
        /// resized file counts as new. The size filter runs first, so an oversized file is warned
        /// about on every pass even if TFS already has it.
        /// </summary>
        private static IEnumerable<JiraAttachment> FindAttachmentsMissingInTfs(IItem workItem, long attachmentSizeLimit, IEnumerable<JiraAttachment> jiraAttachments)
        {
            return from jiraAttachment in jiraAttachments
                   where AttachmentSizeDoesNotExceedLimit(jiraAttachment, attachmentSizeLimit)
                   where workItem.AttachmentCollection.None(tfsAttachment => tfsAttachment.Name.Equals(jiraAttachment.Name) && tfsAttachment.SizeInBytes == jiraAttachment.Size)
                   select jiraAttachment;
        }

        private static void LogJiraAttachments(IEnumerable<JiraAttachment> jiraAttachments)
        {
            Log.Debug($"    attachments found in Jira issue:");
            foreach (var attachment in jiraAttachments)
            {
                Log.Debug($"        {attachment.Name} ({attachment.Size})");
            }
        }

        /// <summary>
        /// Unlike the Jira-to-TFS direction, this logs nothing when the mode bit is off and applies
        /// no size limit.
        /// </summary>
        private static int SyncAttachmentsFromTfsToJira(JiraIssueModel issue, IItem workItem, Domain.SynchronizationProfile syncProfile)
        {
            if ((syncProfile.AttachmentMappingMode &
                 (int) AttachmentMappingMode.TfsAttachmentsIntoJira) == 0)
            {
                return 0;
            }

            var attachmentsToSynchronize = FindAttachmentsMissingInJira(workItem, issue.Attachments);

            var synchronizedAttachments = 0;

            foreach (var attachment in attachmentsToSynchronize)
            {
                PostAttachmentToJira(issue.IssueKey, attachment, syncProfile);
                synchronizedAttachments++;
            }

            return synchronizedAttachments;
        }

        /// <summary>
        /// Example: TFS "a.png" of 100 bytes against Jira "a.png" of 120 bytes is treated as
        /// missing and uploaded again.
        /// </summary>
        private static IEnumerable<IAttachment> FindAttachmentsMissingInJira(IItem workItem, IEnumerable<JiraAttachment> jiraAttachments)
        {
            return from tfsAttachment in workItem.AttachmentCollection
                   where jiraAttachments.None(jiraAttachment => jiraAttachment.Size == tfsAttachment.SizeInBytes && jiraAttachment.Name.Equals(tfsAttachment.Name))
                   select tfsAttachment;
        }

        /// <summary>
        /// The limit is inclusive: with a limit of 1000, a 1000-byte attachment passes, while a
        /// 1001-byte one logs a warning and returns false.
        /// </summary>
        private static bool AttachmentSizeDoesNotExceedLimit(JiraAttachment attachment, long tfsFileSizeLimit)
        {
            if (attachment.Size <= tfsFileSizeLimit)
                return true;

            Log.Warn($"Attachment {attachment.Name} of size {attachment.Size} exceeds TFS file size limit of {tfsFileSizeLimit} bytes. Attachment will not be synchronized.");

            return false;
        }

        /// <summary>
        /// Any exception, including a rejected file name, becomes a warning and the attachment is
        /// skipped. Cleanup has its own catch so that a deletion problem cannot replace the outcome
        /// of the upload.
        /// </summary>
        private static void PostAttachmentToTfs(IItem workItem, JiraAttachment attachment,
            SynchronizationContext context, CancellationToken cancellationToken)
        {
            Log.Debug($"Posting attachment: {attachment.Name} ({attachment.Size}) to TFS work item #{workItem.Id}");

            // Stays null if building the cache path throws, and SafeDelete then does nothing.
            string temporaryFileLocation = null;
            try
            {
                temporaryFileLocation = CreateTemporaryDirectoryForAttachment(attachment.Name);
                SaveJiraAttachmentContents(attachment, temporaryFileLocation, context.SynchronizationProfile);
                context.TfsConnector.GetAttachmentSource().PostAttachment(temporaryFileLocation, workItem, context, cancellationToken);
            }
            catch (Exception e)
            {
                Log.Warn($"Error saving attachment. {e.Message}. {nameof(attachment)}.{nameof(attachment.Name)}: " + 
                    $"'{attachment.Name}', {nameof(workItem)}.{nameof(workItem.Id)}: {workItem.Id}'. " + 
                    $"This attachment will be skipped.");
            }
            finally
            {
                try
                {
                    SafeDelete(temporaryFileLocation);
                }
                catch (Exception e)
                {
                    Log.Debug("There was an error during deletion of file in cache after uploading it. Known issue.", e);
                }
            }
        }

        /// <summary>
        /// A non-200 status is turned into a WebException, which the catch below logs and skips
        /// like any other failure.
        /// </summary>
        private static void PostAttachmentToJira(string issueKey, IAttachment attachment, Domain.SynchronizationProfile syncProfile)
        {
            Log.Debug($"Posting attachment: {attachment.Name} ({attachment.SizeInBytes}) to Jira issue {issueKey}");

            string temporaryFileLocation = null;

            try
            {
                temporaryFileLocation = CreateTemporaryDirectoryForAttachment(attachment.Name);
                SaveTfsAttachmentContents(attachment, temporaryFileLocation, syncProfile);
                // The parts are concatenated directly, so a JiraUrl ending in a slash yields a
                // doubled slash before rest.
                string requestUrl = syncProfile.JiraUrl + "/rest/api/latest/" + String.Format("issue/{0}/attachments",
                    issueKey);

                // Adds basic authentication from the profile's Jira credentials plus the
                // X-Atlassian-Token: nocheck header, which Jira requires on attachment uploads to
                // bypass its XSRF check.
                Action<HttpWebRequest> requestConfiguration = r =>
                {
                    Client.BasicAuth.Create(syncProfile.JiraUser, syncProfile.JiraPassword)
                        .SetAuthentication(r);
                    r.Headers["X-Atlassian-Token"] = "nocheck";
                };
                Dictionary<string, string> namevalues = new Dictionary<string, string>();
                namevalues.Add("file", string.Format("file://{0}", temporaryFileLocation));
                using (var response = synchronizer.Services.FormUpload.multipartFormDataPost(requestUrl,
                    requestConfiguration, namevalues))
                {
                    if (response.StatusCode != HttpStatusCode.OK)
                    {
                        throw new WebException($"Failed to upload attachment, error code: {response.StatusCode}");
                    }

                    using (Stream responseStream = response.GetResponseStream())
                    {
                        if (responseStream != null)
                        {
                            using (StreamReader reader = new StreamReader(responseStream))
                            {
                                // The body is drained and discarded; only the status code decides
                                // success.
                                reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Error saving attachment. {e.Message}. {nameof(attachment)}.{nameof(attachment.Name)}: " + 
                    $"'{attachment.Name}', {nameof(issueKey)}: {issueKey}'. " + 
                    $"This attachment will be skipped.");
            }
            finally
            {
                SafeDelete(temporaryFileLocation);
            }
        }

        /// <summary>
        /// Cloud TFS gets a preemptive Basic header built from the ASCII bytes of user:password.
        /// On-premises TFS gets a NetworkCredential that includes the domain.
        /// </summary>
        private static void SaveTfsAttachmentContents(IAttachment attachment, string filePath, Domain.SynchronizationProfile syncProfile)
        {
            ValidateFileName(attachment.Name);

            using (var webClient = new WebClient())
            {
                if (syncProfile.TfsIsCloud)
                {
                    byte[] byteArray = Encoding.ASCII.GetBytes($"{syncProfile.TfsUser}:{syncProfile.TfsPassword}");
                    webClient.Headers[HttpRequestHeader.Authorization] = $"Basic {Convert.ToBase64String(byteArray)}";
                }
                else
                {
                    webClient.Credentials =
                        new NetworkCredential(syncProfile.TfsUser, syncProfile.TfsPassword, syncProfile.TfsDomain);
                }
                webClient.DownloadFile(attachment.Url, filePath);
            }
        }

        private static void SaveJiraAttachmentContents(JiraAttachment attachment, string filePath, Domain.SynchronizationProfile syncProfile)
        {
            ValidateFileName(attachment.Name);
            using (var webClient = new WebClient())
            {
                byte[] byteArray = Encoding.ASCII.GetBytes($"{syncProfile.JiraUser}:{syncProfile.JiraPassword}");
                webClient.Headers[HttpRequestHeader.Authorization] = $"Basic {Convert.ToBase64String(byteArray)}";
                Log.DebugFormat(
                    $"Download file '{filePath}' from url '{attachment.ContentUrl}'");
                webClient.DownloadFile(attachment.ContentUrl, filePath);
            }
        }

        /// <summary>
        /// Returns a file path, not a directory:
        /// &lt;temp&gt;tfs4jira-tfsattachmentscache&lt;separator&gt;&lt;name&gt;, creating the
        /// folder if needed. The name must resolve directly inside that folder. For example,
        /// "a.txt" does, but "../a.txt" resolves into the temp folder itself, so the
        /// case-insensitive directory comparison fails and an ArgumentException is thrown.
        /// </summary>
        private static string CreateTemporaryDirectoryForAttachment(string attachmentName)
        {
            // Path.GetTempPath ends with a separator, so plain concatenation works. Both sync
            // directions share this one folder.
            var pathToTemporaryDirectory = Path.GetTempPath() + "tfs4jira-tfsattachmentscache";
            Directory.CreateDirectory(pathToTemporaryDirectory);

            ValidateFileName(attachmentName);

            var pathForTheFileInTemporaryDirectory =
                pathToTemporaryDirectory + Path.DirectorySeparatorChar + attachmentName;

            var fullTemporaryDirectory = Path.GetFullPath(pathToTemporaryDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullFileDirectory = Path.GetDirectoryName(Path.GetFullPath(pathForTheFileInTemporaryDirectory));
            if (!string.Equals(fullFileDirectory, fullTemporaryDirectory, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"Invalid attachment file name '{attachmentName}'.");

            // Removes a leftover file of the same name; File.Delete does not throw when the file
            // is absent.
            File.Delete(pathForTheFileInTemporaryDirectory);

            return pathForTheFileInTemporaryDirectory;
        }

        /// <summary>
        /// Errors are logged rather than thrown, so callers can use this in finally blocks without
        /// a cleanup failure escaping.
        /// </summary>
        private static void SafeDelete(string filePath)
        {
            try
            {
                if (!String.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Error deleting '{filePath}'. This file will have to be cleaned up manually.", e);
            }
        }
    }
}
