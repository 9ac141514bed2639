/*
 * Saves a TFS work item only when it passes validation. Otherwise it throws a
 * SynchronizationException whose message lists each invalid entry, one per tab-indented line.
 */
using System.Text;
using log4net;
using synchronizer.Exceptions;
using TfsWorkItemTracking = synchronizer.Models.Tfs.TfsWorkItem;
using Field = Microsoft.TeamFoundation.WorkItemTracking.Client.Field;

namespace synchronizer.Tfs4jira2.Synchronization.Sink
{
    public class TfsSink
    {
        public virtual void SaveWorkItem(TfsWorkItemTracking tfsWorkItem)
        {
            // Validate runs before IsValid so the list of invalid entries is already available for
            // the message if the check fails.
            var validationErrors = tfsWorkItem.Validate();
            if (tfsWorkItem.IsValid())
            {
                Log.Debug($"Saving TFS work item #{tfsWorkItem.Id}");
                tfsWorkItem.Save();
            }
            else
            {
                var builder = new StringBuilder();
                foreach (var error in validationErrors)
                {
                    builder.AppendLine($"\t{ValidationErrorToString(error)}");
                }

                throw new SynchronizationException(
                    $"Cannot save TFS Work Item because some fields are not valid: \n{builder}");
            }
        }

        /// <summary>
        /// Field entries show their display name, reference name and current value, for example
        /// "Title (System.Title): " for an empty title. Any other entry falls back to ToString.
        /// </summary>
        private string ValidationErrorToString(object error)
        {
            if (error is Field field)
            {
                return $"{field.Name} ({field.ReferenceName}): {field.Value}";
            }

            return error.ToString();
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSink));
    }
}
