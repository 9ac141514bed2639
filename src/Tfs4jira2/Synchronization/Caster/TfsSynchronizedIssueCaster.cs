/*
 * Finds the Jira issue key linked to a TFS work item, either from a configured custom field or,
 * when the profile uses TFS history, from marker comments on the work item. It also builds the
 * marker comment text: the ##TFS4JIRA_ prefix, then the key as a browse link or the NONE
 * placeholder, then " - " and a label. When reading the key back, each comment passes through
 * StripHtmlTags before the regex captures the text between the prefix and " -".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using LanguageExt;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Generic.Models.Comments;
using synchronizer.Domain;
using synchronizer.Domain.Entity;
using synchronizer.Helpers;

namespace synchronizer.Tfs4jira2.Synchronization.Caster
{
	public class TfsSynchronizedIssueCaster
	{
		public const string TfsHistoryPrefix = "##TFS4JIRA_";
		public const string TfsHistoryNoIssueKeySpecialValue = "NONE";

		static readonly ILog Log = LogManager.GetLogger(typeof(TfsSynchronizedIssueCaster));
		/// <summary>
		/// Captures the run of non-whitespace after the prefix that is followed by " -". For
		/// example, "##TFS4JIRA_ABC-12 - label" gives ABC-12, and "##TFS4JIRA_NONE - label" gives
		/// NONE.
		/// </summary>
		readonly Regex prefixRegex = new Regex($@"{TfsHistoryPrefix}([^\s]+) -");

		public TfsSynchronizedIssueCaster()
		{
		}

		/// <summary>
		/// Converts the profile to its SyncProfile and defers to GetJiraIssueKeyFromWorkItem.
		/// </summary>
		public virtual Option<string> GetIssueKeyFromWorkItem(IItem workItem, SynchronizationProfile synchronizationProfile)
		{
			SyncProfile syncProfile = synchronizationProfile.YesIKnowItsWrongButPleaseGiveMeSyncProfileThisOneTime();

			return GetJiraIssueKeyFromWorkItem(workItem, syncProfile);
		}

		public virtual Option<string> GetJiraIssueKeyFromWorkItem(IItem workItem, SyncProfile syncProfile)
		{
			if (!syncProfile.UseTfsHistory)
			{
				return GetJiraIssueFromCustomField(workItem, syncProfile);
			}
			var workItemComments = workItem.CommentCollection;

			return GetJiraIssueKeyFromHistory(workItemComments);
		}

		/// <summary>
		/// Throws when the work item lacks the configured field, but an empty or whitespace value
		/// gives None. A non-empty value is returned as-is, with no format check.
		/// </summary>
		Option<string> GetJiraIssueFromCustomField(IItem workItem, SyncProfile syncProfile)
		{
			Log.Debug($"Getting Jira issue key from TFS work item's #{workItem.Id} custom field \"{syncProfile.TfsJiraCustomFieldName}\"");

			if (!workItem.Fields.Contains(syncProfile.TfsJiraCustomFieldName))
			{
				throw new Exception($"Error getting issue key from work item. Work item #{workItem.Id} doesn't contain field \"{syncProfile.TfsJiraCustomFieldName}\"");
			}

			var jiraIssueKey = workItem.Fields[syncProfile.TfsJiraCustomFieldName].ToString();
			if (string.IsNullOrWhiteSpace(jiraIssueKey))
			{
				Log.Debug($"Jira issue key not found in TFS work item #{workItem.Id}");
				return Option<string>.None;
			}
			Log.Debug($"Jira issue key found: \"{jiraIssueKey}\" in TFS work item #{workItem.Id}");
			return jiraIssueKey;
		}

		/// <summary>
		/// With a null or empty key it writes the NONE placeholder instead of a link, and
		/// GetJiraIssueKeyFromHistory later reads that placeholder as None.
		/// </summary>
		public string CreateCommentTextContainingIssueKey(string issueKey, SyncProfile syncProfile)
		{
			var specialCommentLabel = "this is special comment added by TFS4JIRA Synchronizer";

			if (!string.IsNullOrEmpty(issueKey))
			{
				return $"{TfsHistoryPrefix}<a href=\"{syncProfile.JiraUrl}/browse/{issueKey}\">{issueKey}</a> - {specialCommentLabel}";
			}
			return $"{TfsHistoryPrefix}{TfsHistoryNoIssueKeySpecialValue} - {specialCommentLabel}";
		}

		/// <summary>
		/// Checks comments from last to first and stops at the first marker found, so a later
		/// marker overrides earlier ones. A NONE marker returns None without looking at older
		/// comments, and no marker at all also gives None.
		/// </summary>
		public Option<string> GetJiraIssueKeyFromHistory(IEnumerable<Comment> workItemComments)
		{
			var strippedWorkItemTextFields = workItemComments.Select(comment => comment.Text.StripHtmlTags()).Reverse();
			foreach (var singleStrippedFieldValue in strippedWorkItemTextFields)
			{
				var issueKey = GetIssueKeyFromHistoryFieldValue(singleStrippedFieldValue);
				if (!String.IsNullOrEmpty(issueKey))
				{
					return issueKey.Equals(TfsHistoryNoIssueKeySpecialValue) ? Option<string>.None : issueKey;
				}
			}
			return Option<string>.None;
		}

		/// <summary>
		/// Returns an empty string when no marker matches, which the caller reads as "keep
		/// searching".
		/// </summary>
		string GetIssueKeyFromHistoryFieldValue(string fieldValue)
		{
			var issueKeyOption = ExtractIssueKeyFromComment(fieldValue);

			return issueKeyOption.Match(issueKey =>
			{
				if (issueKey.Equals(TfsHistoryNoIssueKeySpecialValue))
				{
					Log.Debug($"Found {nameof(TfsHistoryPrefix)} and empty Jira issue key placeholder");
					return TfsHistoryNoIssueKeySpecialValue;
				}

				Log.Debug($"Found {nameof(TfsHistoryPrefix)} and Jira issue {issueKey}");
				return issueKey;
			}, () => "");
		}

		Option<string> ExtractIssueKeyFromComment(string fieldValue)
		{
			var stripped = fieldValue.StripHtmlTags();

			Match match = prefixRegex.Match(stripped);
			if (!match.Success || match.Groups.Count != 2)
			{
				return Option<string>.None;
			}

			// Group 1 holds the captured key or the NONE placeholder.
			return match.Groups[1].Value;
		}
	}
}
