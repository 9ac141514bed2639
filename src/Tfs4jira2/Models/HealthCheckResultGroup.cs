/*
 * Collects health check results under a name and reports the group's status as the most severe
 * status among its results, recomputed on every read of Status.
 */
using System.Collections.Generic;

namespace synchronizer.Tfs4jira2.Models
{
    public class HealthCheckResultGroup
    {
        public List<HealthCheckResult> CheckResults;
        public string Name;

        public HealthCheckResultGroup(string name = "")
        {
            CheckResults = new List<HealthCheckResult>();
            Name = name;
        }

        public HealthCheckResult.HealtCheckStatus Status => FindMostSevereStatusInGroup();

        /// <summary>
        /// Scans all results and keeps the highest enum value; an empty group yields NotTested.
        /// Example: Ok, Error, Warn gives Error.
        /// </summary>
        private HealthCheckResult.HealtCheckStatus FindMostSevereStatusInGroup()
        {
            var minimumStatus = HealthCheckResult.HealtCheckStatus.NotTested;
            foreach(var source in CheckResults)
            {
                if (source.Status > minimumStatus)
                {
                    minimumStatus = source.Status;
                }
            }
            return minimumStatus;
        }

        /// <summary>
        /// True only when some result is Error; a group whose worst result is Warn does not fail.
        /// </summary>
        public bool HasFailed()
        {
            return Status == HealthCheckResult.HealtCheckStatus.Error;
        }

        public void Add(HealthCheckResult source)
        {
            CheckResults.Add(source);
        }

        /// <summary>
        /// Copies the other group's results into this one, but not its name.
        /// </summary>
        public void AddRange(HealthCheckResultGroup source)
        {
            CheckResults.AddRange(source.CheckResults);
        }
    }
}
