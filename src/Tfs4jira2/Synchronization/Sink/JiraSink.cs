/*
 * Writes changes from a JiraIssueModel back to Jira over its REST API. SaveJiraIssue runs three
 * steps in order: it PUTs the Epic Link field when the model marks it dirty, then sends a DELETE
 * for each queued link removal and a POST for each queued addition, and finally hands the remote
 * links to JiraRemoteLinksSink. Every request uses the profile's Jira URL and credentials and goes
 * through one JsonServiceWrapper, which is shared with the remote links sink.
 */
using log4net;
using LanguageExt;
using LanguageExt.UnsafeValueAccess;
using Newtonsoft.Json.Linq;
using synchronizer.Domain;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using System.Collections.Generic;
using System.Net;

namespace synchronizer.Tfs4jira2.Synchronization.Sink
{
    public class JiraSink
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(JiraSink));

        readonly JsonServiceWrapper jsonServiceWrapper;
        readonly SynchronizationProfile synchronizationProfile;
        readonly JiraRemoteLinksSink jiraRemoteLinksSink;

        public JiraSink(SynchronizationProfile synchronizationProfile) : this(synchronizationProfile, new JsonServiceWrapper())
        {
        }

        public JiraSink(SynchronizationProfile synchronizationProfile, JsonServiceWrapper jsonServiceWrapper)
        {
            this.synchronizationProfile = synchronizationProfile;
            this.jsonServiceWrapper = jsonServiceWrapper;
            jiraRemoteLinksSink = new JiraRemoteLinksSink(jsonServiceWrapper, synchronizationProfile);
        }

        /// <summary>
        /// Each step sends its own requests, so if a later step throws, the requests of the earlier
        /// steps have already been sent.
        /// </summary>
        public virtual void SaveJiraIssue(JiraIssueModel jiraIssueModel)
        {
            SaveIssueEpicField(jiraIssueModel);
            SaveIssueLinks(jiraIssueModel);
            jiraRemoteLinksSink.Save(jiraIssueModel);
        }

        void SaveIssueEpicField(JiraIssueModel jiraIssueModel)
        {
            // Nothing is sent unless the Epic Link value has changed.
            if (!jiraIssueModel.EpicLink.IsDirty()) return;

            var updateData = new IssueFieldsUpdateData();
            // If the model yields no epic link field id, no field is added and the count check
            // below skips the request.
            jiraIssueModel.GetEpicLinkFieldId().IfSome(epicLinkFieldId =>
            {
                // ValueUnsafe turns an empty Option into null, so a removed epic link is sent as a
                // null field value.
                Option<string> epicLinkValue = jiraIssueModel.EpicLink.Value;
                updateData.AddField(epicLinkFieldId, epicLinkValue.ValueUnsafe());
            });

            if (updateData.fields.Count <= 0) return;

            Log.Debug($"Saving Jira issue's {jiraIssueModel} Epic Link");

            // The request body has the form {"fields": {fieldId: value}}, and 204 No Content is
            // passed as the expected status.
            jsonServiceWrapper.PutJson(
                $"{synchronizationProfile.JiraUrl}/rest/api/latest/issue/{jiraIssueModel.IssueKey}",
                synchronizationProfile.JiraUser,
                synchronizationProfile.JiraPassword,
                updateData,
                HttpStatusCode.NoContent);
        }

        
        void SaveIssueLinks(JiraIssueModel jiraIssueModel)
        {
            // All removals are sent before any addition, with one request per link.
            foreach (var linkToRemove in jiraIssueModel.IssueLinks.ToRemove)
            {
                SendRemoveLinkRequest(linkToRemove);
            }

            foreach (var linkToAdd in jiraIssueModel.IssueLinks.ToAdd)
            {
                SendCreateLinkRequest(linkToAdd);
            }
        }

        void SendRemoveLinkRequest(JiraIssueLink linkToRemove)
        {
            Log.Debug($"Trying to remove link: {linkToRemove}");

            // The link is deleted by its own id with no body, and 204 No Content is the expected
            // status.
            jsonServiceWrapper.DeleteJson(
                $"{synchronizationProfile.JiraUrl}/rest/api/latest/issueLink/{linkToRemove.LinkId}",
                synchronizationProfile.JiraUser,
                synchronizationProfile.JiraPassword,
                null,
                HttpStatusCode.NoContent);
        }

        void SendCreateLinkRequest(JiraIssueLink linkToAdd)
        {
            Log.Debug($"Trying to add link: {linkToAdd}");

            var dataObject = JiraIssueLinkToPostDataObject(linkToAdd);

            jsonServiceWrapper.PostJson(
                $"{synchronizationProfile.JiraUrl}/rest/api/latest/issueLink",
                synchronizationProfile.JiraUser,
                synchronizationProfile.JiraPassword,
                dataObject,
                HttpStatusCode.Created);
        }

        /// <summary>
        /// Builds the anonymous shape that is serialized for the issueLink POST, for example
        /// {type:{id:3}, inwardIssue:{key:"A-1"}, outwardIssue:{key:"B-2"}}.
        /// </summary>
        object JiraIssueLinkToPostDataObject(JiraIssueLink linkToAdd)
        {
            return new
            {
                type = new 
                {
                    id = linkToAdd.TypeId
                },
                inwardIssue =  new
                {
                    key = linkToAdd.InwardIssueKey
                },
                outwardIssue = new 
                {
                    key = linkToAdd.OutwardIssueKey
                }
            };
        }

        /// <summary>
        /// Holds the field updates for one PUT. The public field name fields becomes the JSON key.
        /// AddField uses Dictionary.Add, so a duplicate field id throws.
        /// </summary>
        private class IssueFieldsUpdateData
        {
            /// <summary>
            /// It's not actually unused. Used for JSON serialization.
            /// Should not be a property - https://stackoverflow.com/a/1087778/1276917
            /// </summary>
#pragma warning disable 0169
            public Dictionary<string, object> fields = new Dictionary<string, object>();
#pragma warning restore 0169
            
            public void AddField(string fieldId, object issueFieldObject)
            {
                fields.Add(fieldId, issueFieldObject);
            }
        }
    }
}
