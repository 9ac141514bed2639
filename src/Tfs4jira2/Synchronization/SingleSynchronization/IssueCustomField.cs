/*
 * Asserts that a Jira issue carries the profile's custom field for the linked TFS work item id. It
 * never returns false, so an issue without the field leaves a pipeline as a thrown
 * JiraIssueSynchronizationException tagged JiraToTfs.
 */
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class IssueCustomField
    {
        private readonly SyncProfile syncProfile;

        public IssueCustomField(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;
        }

        public bool VerifyCustomField(JToken issue)
        {
            // Only an absent property is C# null; a field that is present with a JSON null value
            // is a JValue and passes.
            if (issue["fields"][syncProfile.JiraTfsCustomFieldId] == null)
            {
                throw new JiraIssueSynchronizationException(issue,
                    new SynchronizationException($"Jira Issue {issue["key"].Value<string>()} of type {issue["fields"]["issuetype"]["name"]}, " +
                                                 $"has no tfs id custom field :{syncProfile.JiraTfsCustomFieldId} for related work item id.", SynchronizationDirection.JiraToTfs));
            }

            return true;
        }
    }
}
