using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Exceptions;
using synchronizer.Mapping;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Entity Framework entity for the last failed synchronization of one Jira issue / TFS work
    /// item pair (either side may be missing): the error, the direction that failed, the issue
    /// update and work item revision seen, and the field mapping involved when the failure came
    /// from a mapping.
    /// </summary>
    public class SynchronizationError
    {
        private const int ErrorSummaryMaxLength = 4000;

        public int Id { get; set; }

        public SyncProfile SyncProfile { get; set; }

        public DateTime TimestampUtc { get; set; }

        [MaxLength(255)]
        public string JiraIssueKey { get; set; }

        /// <summary>
        /// The issue's "updated" time in UTC.
        /// </summary>
        public DateTime JiraIssueUpdateDate { get; set; }

        [MaxLength(255)]
        public string TfsWorkItemId { get; set; }

        public int TfsWorkItemRevision { get; set; }

        public SynchronizationDirection SynchronizationDirection { get; set; }

        public int? FieldMappingId { get; set; }

        [MaxLength(500)]
        public string JiraField { get; set; }

        [MaxLength(500)]
        public string TfsField { get; set; }

        [MaxLength(255)]
        public string JiraType { get; set; }

        [MaxLength(255)]
        public string TfsType { get; set; }

        [MaxLength(ErrorSummaryMaxLength)]
        public string ErrorSummary { get; private set; }

        public string ErrorDetails { get; private set; }

        [NotMapped]
        public DateTime Timestamp
        {
            get => TimestampUtc.ToLocalTime();
            set => TimestampUtc = value.ToUniversalTime();
        }

        public SynchronizationError()
        {
        }

        /// <summary>
        /// Records the failure now; issue or work item may be null when only one side was known.
        /// </summary>
        public SynchronizationError(JToken issue, IItem workItem, SynchronizationException exception)
        {
            TimestampUtc = DateTime.UtcNow;
            if (issue != null)
            {
                JiraIssueKey = issue["key"]?.Value<string>();
                var updated = issue["fields"]?["updated"];
                if (updated != null && updated.Type != JTokenType.Null)
                {
                    JiraIssueUpdateDate = updated.Value<DateTime>().ToUniversalTime();
                }
            }
            if (workItem != null)
            {
                TfsWorkItemId = workItem.Id.ToString(CultureInfo.InvariantCulture);
                TfsWorkItemRevision = workItem.Revision;
            }
            if (exception != null)
            {
                SynchronizationDirection = exception.SynchronizationDirection;
                SetErrorSummary(exception.Message);
                SetErrorDetails(exception.ToString());
                SetMapping(FindMapping(exception));
            }
        }

        /// <summary>
        /// Takes everything but the Id and profile of a newer error of the same pair.
        /// </summary>
        public void Merge(SynchronizationError that)
        {
            TimestampUtc = that.TimestampUtc;
            JiraIssueKey = that.JiraIssueKey;
            JiraIssueUpdateDate = that.JiraIssueUpdateDate;
            TfsWorkItemId = that.TfsWorkItemId;
            TfsWorkItemRevision = that.TfsWorkItemRevision;
            SynchronizationDirection = that.SynchronizationDirection;
            FieldMappingId = that.FieldMappingId;
            JiraField = that.JiraField;
            TfsField = that.TfsField;
            JiraType = that.JiraType;
            TfsType = that.TfsType;
            ErrorSummary = that.ErrorSummary;
            ErrorDetails = that.ErrorDetails;
        }

        /// <summary>
        /// Longer texts are cut to fit the column.
        /// </summary>
        protected void SetErrorSummary(string errorSummary)
        {
            ErrorSummary = errorSummary != null && errorSummary.Length > ErrorSummaryMaxLength
                ? errorSummary.Substring(0, ErrorSummaryMaxLength)
                : errorSummary;
        }

        protected void SetErrorDetails(string errorDetails)
        {
            ErrorDetails = errorDetails;
        }

        private void SetMapping(FieldMapping mapping)
        {
            if (mapping == null)
            {
                return;
            }
            FieldMappingId = mapping.Id;
            JiraField = mapping.JiraField;
            TfsField = mapping.TfsField;
            JiraType = mapping.JiraType;
            TfsType = mapping.TfsType;
        }

        private static FieldMapping FindMapping(Exception exception)
        {
            for (var e = exception; e != null; e = e.InnerException)
            {
                var mappingException = e as MappingException;
                if (mappingException != null && mappingException.Mapping != null)
                {
                    return mappingException.Mapping;
                }
            }
            return null;
        }
    }
}
