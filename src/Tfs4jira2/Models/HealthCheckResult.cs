/*
 * Mutable record of one health check's name, status and message; without explicit arguments a
 * result starts as NotTested with an empty message.
 */
namespace synchronizer.Tfs4jira2.Models
{
    public class HealthCheckResult
    {
        public string Message;
        public string Name;
        public HealtCheckStatus Status;

        public HealthCheckResult(string name, HealtCheckStatus status = HealtCheckStatus.NotTested, string message = "")
        {
            Name = name;
            Status = status;
            Message = message;
        }

        /// <summary>
        /// Order matters: groups rank severity by comparing these values with &gt;, so later
        /// members count as more severe.
        /// </summary>
        public enum HealtCheckStatus
        {
            NotTested,
            Ok,
            Warn,
            Error
        }
    }
}
