/*
 * Copies the Jira issue's reporter name into the TFS field configured as TfsJiraReporter. Nothing
 * happens when the profile has no such field. A missing or empty reporter becomes an empty string,
 * and the update variant assigns the field only when the name differs.
 */
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using log4net;

namespace synchronizer.Tfs4jira2.Synchronization.Caster
{
    public class ReporterValueCaster
    {
        private readonly SyncProfile syncProfile;

        public ReporterValueCaster(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;
        }

        public IItem FromJira(JToken jiraIssue, IItem workItem)
        {
            if (syncProfile.TfsJiraReporter != null)
            {
                var reporter = jiraIssue["fields"]["reporter"];
                workItem.Fields[syncProfile.TfsJiraReporter] = reporter != null && reporter.HasValues ? reporter["name"].Value<string>() : "";
            }

            return workItem;
        }

        public IItem FromJiraForUpdate(JToken jiraIssue, IItem workItem)
        {
            if (syncProfile.TfsJiraReporter != null)
            {
                var reporter = jiraIssue["fields"]["reporter"];
                string reporterName = reporter != null && reporter.HasValues ? reporter["name"].Value<string>() : "";

                // string.Equals(object) returns false for a null or non-string current value, so
                // such a value is always overwritten.
                if (!reporterName.Equals(workItem.Fields[syncProfile.TfsJiraReporter]))
                {
                    workItem.Fields[syncProfile.TfsJiraReporter] = reporterName;
                }
            }

            return workItem;
        }
    }
}
