/*
 * Reads the linked TFS work item id from the Jira custom field named by the synchronization
 * profile. A present but empty field yields None and a numeric string yields the id. A missing
 * field or non-numeric text throws.
 */
using System;
using log4net;
using LanguageExt;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Domain;
using synchronizer.Domain.Entity;


namespace synchronizer.Tfs4jira2.Synchronization.Caster
{
    public class JiraSynchronizedWorkItemCaster
    {
        private readonly SynchronizationProfile synchronizationProfile;

        /// <summary>
        /// Leaves the profile null; GetWorkItemIdFromJiraIssue dereferences it, so instances used
        /// for lookups need one of the other constructors.
        /// </summary>
        public JiraSynchronizedWorkItemCaster()
        {
        }

        public JiraSynchronizedWorkItemCaster(
            SyncProfile syncProfile)
        {
            // A SyncProfile is wrapped in a new SynchronizationProfile, which supplies
            // JiraTfsCustomFieldId.
            this.synchronizationProfile = new SynchronizationProfile(syncProfile);
        }

        public JiraSynchronizedWorkItemCaster(
            SynchronizationProfile synchronizationProfile)
        {
            this.synchronizationProfile = synchronizationProfile;
        }

        public Option<int> GetWorkItemIdFromJiraIssue(
            JToken jiraIssue)
        {
            JToken linkToWorkItem = jiraIssue["fields"][synchronizationProfile.JiraTfsCustomFieldId];
            // Only an absent key gives a null token here; a key holding JSON null reaches the
            // empty check below and yields None.
            if (linkToWorkItem == null)
            {
                throw new Exception($"Cannot get related Work Item Id from Jira issue {jiraIssue["key"].Value<string>()}" +
                                    $" because custom field {synchronizationProfile.JiraTfsCustomFieldId} was not found in that issue");
            }
            
            string linkToWorkItemValue = linkToWorkItem.Value<string>();
            if (string.IsNullOrEmpty(linkToWorkItemValue))
            {
                return Option<int>.None;
            }

            int workItemId;
            // int.TryParse allows a sign and surrounding whitespace, so " 42 " gives 42, while
            // "12a" reaches the exception.
            if (!int.TryParse(linkToWorkItemValue, out workItemId))
            {
                throw new Exception($"Cannot get related Work Item Id from Jira issue {jiraIssue["key"].Value<string>()}" +
                                    $" because custom field {synchronizationProfile.JiraTfsCustomFieldId}" +
                                    $" contains invalid (non-number) value: \"{linkToWorkItemValue}\"");
            }

            // The int converts implicitly to Some of that id.
            return workItemId;
        }
    }
}
