/*
 * Checks, before a TFS work item enters the TFS-to-Jira pipeline, that it has the custom field
 * configured in the profile for the Jira issue key.
 */
using System;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain.Entity;
using synchronizer.Exceptions;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    internal class WorkItemCustomField
    {
        private readonly SyncProfile syncProfile;

        public WorkItemCustomField(SyncProfile syncProfile)
        {
            this.syncProfile = syncProfile;
        }

        public bool VerifyCustomField(IItem wi)
        {
            // When TFS history is used, the custom field is not required, so every item passes.
            if (syncProfile.UseTfsHistory)
            {
                return true;
            }
            if (wi.Fields.Contains(syncProfile.TfsJiraCustomFieldName))
            {
                return true;
            }
            // This check never returns false. A missing field raises an error tied to the work
            // item, naming the field and marked as TfsToJira.
            throw new WorkItemSynchronizationException(wi, new SynchronizationException($"Error checking for issue key from work item. Work item #{wi.Id}" +
                                                                                        $" doesn't contain field \"{syncProfile.TfsJiraCustomFieldName}\"", SynchronizationDirection.TfsToJira));
        }
    }
}
