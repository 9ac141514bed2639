/*
 * Maps a synchronization exception to one of a fixed set of short analytics labels by searching
 * its message for known phrases. Every label starts with the same "synchronization error : "
 * prefix, so all error actions group together in reports. GetErrorTypeName runs the phrase checks
 * in a fixed order and returns the label of the first one that passes. Messages that match nothing
 * are logged at debug level and reported with the unknown label.
 */
using System;
using log4net;
using synchronizer.Helpers;

namespace synchronizer.Services.Analytics
{
    public class AnalyticsSynchronizationErrorType
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AnalyticsSynchronizationErrorType));

        /// <summary>
        /// Joined at compile time onto every label below, so changing it changes every reported
        /// error action.
        /// </summary>
        private const string ActionName = "synchronization error : ";

        public const string UnknownError = ActionName + "unknown error";

        public const string JiraIssueNotFound = ActionName + "jira issue not found";

        public const string WorkItemHasNoHistoryOfStateTransitions = ActionName + "work item has no history of state transitions";

        public const string NoValueIsMapped = ActionName + "no value is mapped";

        public const string NoSprintInJira = ActionName + "there is no sprint in jira";

        public const string MethodNotAllowed = ActionName + "method not allowed";

        public const string BadGateway = ActionName + "bad gateway";

        public const string FieldInTfsDoesNotExist = ActionName + "custom field in tfs does not exist";

        public const string TreePathMappingValueNotAllowed = ActionName + "tree path mapping value not allowed";

        public const string BadRequest = ActionName + "bad request";

        public const string FieldValuesNotValid = ActionName + "field values not valid";

        public const string FieldValueIsNotAmongstAllowedValues = ActionName + "field value is not amongst allowed values";

        /// <summary>
        /// The first passing check wins, so order matters when a message holds several phrases. For
        /// example, a message with both "the remote server returned an error: (400) bad request"
        /// and "field values were not valid" yields BadRequest. The exception must not be null,
        /// because its Message is read at once.
        /// </summary>
        public static string GetErrorTypeName(Exception exception)
        {
            // Only the checks below see the lowered text; the debug log at the end prints the
            // untouched Message.
            var message = exception.Message.ToLowerInvariant();

            // All three fragments must appear, in any order and anywhere in the text, before the
            // message counts as a missing linked Jira issue.
            if (message.ContainsIgnoreCase("jira issue") &&
                message.ContainsIgnoreCase("linked with tfs work item") &&
                message.ContainsIgnoreCase("not found"))
            {
                return JiraIssueNotFound;
            }

            // A second, independent phrase that maps to the same JiraIssueNotFound label.
            if (message.ContainsIgnoreCase("Issue Does Not Exist"))
            {
                return JiraIssueNotFound;
            }

            if (message.ContainsIgnoreCase("work item has no history of state transitions"))
            {
                return WorkItemHasNoHistoryOfStateTransitions;
            }

            if (message.ContainsIgnoreCase("mapping mode is set to map Values") &&
                message.ContainsIgnoreCase("and no default value is selected"))
            {
                return NoValueIsMapped;
            }

            if (message.ContainsIgnoreCase("trying to synchronize the sprint field in jira by sprint name, but there is no sprint in jira called"))
            {
                return NoSprintInJira;
            }

            // Status-code phrases such as "(405) method not allowed" match wherever they appear in
            // the message.
            if (message.ContainsIgnoreCase("(405) method not allowed"))
            {
                return MethodNotAllowed;
            }

            if (message.ContainsIgnoreCase("(502) bad gateway"))
            {
                return BadGateway;
            }

            if (message.ContainsIgnoreCase("a field definition") && message.ContainsIgnoreCase("in the work item type definition file does not exist"))
            {
                return FieldInTfsDoesNotExist;
            }

            if (message.ContainsIgnoreCase("no treepath allowed value ending with") && message.ContainsIgnoreCase("was found for field"))
            {
                return TreePathMappingValueNotAllowed;
            }

            // This needs the full "the remote server returned an error" wording; a bare "(400) bad
            // request" elsewhere in the text falls through to the later checks.
            if (message.ContainsIgnoreCase("the remote server returned an error: (400) bad request"))
            {
                return BadRequest;
            }

            if (message.ContainsIgnoreCase("field values were not valid and could not be set"))
            {
                return FieldValuesNotValid;
            }

            if (message.ContainsIgnoreCase("is not amongst allowed values for field"))
            {
                return FieldValueIsNotAmongstAllowedValues;
            }

            // This fallback logs the original message, so unclassified errors show up in the debug
            // log and can be given their own check above.
            Log.DebugFormat("The following error type is unknown for analytics: '{0}'", exception.Message);
            return UnknownError;
        }
    }
}
