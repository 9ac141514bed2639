/*
 * Converts field values between Jira form and an IntermediateFieldValue in both directions, guided
 * by the field mapping and the Jira field metadata. Reading from Jira takes the whole context,
 * while writing back needs only the SyncProfile.
 */
using Newtonsoft.Json.Linq;
using synchronizer.Domain.Entity;
using synchronizer.Tfs4jira2.Synchronization.Model;

namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    internal interface JiraCaster
    {
        IntermediateFieldValue JiraValueToIntermediateValue(SynchronizationContext context, JiraValue jiraValue, FieldMapping mapping, JiraFieldMeta fieldMeta);

        JToken IntermediateValueToJiraValue(SyncProfile syncProfile, IntermediateFieldValue value, FieldMapping mapping, JiraFieldMeta fieldMeta);
    }
}
