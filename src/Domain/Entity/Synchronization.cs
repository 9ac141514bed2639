using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Entity Framework entity for the last successful synchronization of one Jira issue / TFS
    /// work item pair of a profile: when it ran and which issue update and work item revision it
    /// saw, so later runs can tell what changed since.
    /// </summary>
    public class Synchronization
    {
        public int Id { get; set; }

        [MaxLength(255)]
        public string IssueKey { get; set; }

        [MaxLength(255)]
        public string WorkItemId { get; set; }

        public DateTime TimestampUtc { get; set; }

        /// <summary>
        /// The issue's "updated" time in UTC.
        /// </summary>
        public DateTime JiraIssueUpdateDate { get; set; }

        public int TfsWorkItemRevision { get; set; }

        public SyncProfile SyncProfile { get; set; }

        [NotMapped]
        public DateTime Timestamp
        {
            get => TimestampUtc.ToLocalTime();
            set => TimestampUtc = value.ToUniversalTime();
        }

        public Synchronization()
        {
        }

        public Synchronization(string issueKey, string workItemId, DateTime timestamp, DateTime jiraIssueUpdateDate, int tfsWorkItemRevision)
        {
            IssueKey = issueKey;
            WorkItemId = workItemId;
            Timestamp = timestamp;
            JiraIssueUpdateDate = jiraIssueUpdateDate.ToUniversalTime();
            TfsWorkItemRevision = tfsWorkItemRevision;
        }

        /// <summary>
        /// Takes the time and the seen issue update / work item revision of a newer run of the
        /// same pair.
        /// </summary>
        public void Merge(Synchronization that)
        {
            TimestampUtc = that.TimestampUtc;
            JiraIssueUpdateDate = that.JiraIssueUpdateDate;
            TfsWorkItemRevision = that.TfsWorkItemRevision;
        }

        public override string ToString()
        {
            return $"Synchronization[issue={IssueKey}, workItem={WorkItemId}, timeUtc={TimestampUtc:o}, issueUpdateUtc={JiraIssueUpdateDate:o}, revision={TfsWorkItemRevision}]";
        }
    }
}
