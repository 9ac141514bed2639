/*
 * Pushes a Jira issue model's pending remote links to Jira. Save takes the links flagged
 * ShouldBeCreated and, for each one, builds a JSON body with GetLinkPostData. It then posts that
 * body to the issue's remotelink REST endpoint, using the profile's Jira URL and credentials.
 */
using log4net;
using synchronizer.Extensions;
using synchronizer.Domain;
using synchronizer.Tfs4jira2.Services;
using synchronizer.Tfs4jira2.Synchronization.Model;
using System.Net;

namespace synchronizer.Tfs4jira2.Synchronization.RemoteLinks
{
    public class JiraRemoteLinksSink
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(JiraRemoteLinksSink));
        private readonly JsonServiceWrapper jsonServiceWrapper;
        private readonly SynchronizationProfile synchronizationProfile;

        public JiraRemoteLinksSink(JsonServiceWrapper jsonWrapper, SynchronizationProfile profile)
        {
            jsonServiceWrapper = jsonWrapper;
            synchronizationProfile = profile;
        }

        public void Save(JiraIssueModel jiraIssueModel)
        {
            jiraIssueModel.RemoteLinkCollection.Filter(link => link.ShouldBeCreated)
                .ForEach(
                remoteLink =>
                {
                    Log.Debug($"Trying to add Web link {remoteLink} to Jira issue {jiraIssueModel.IssueKey}");
                    var postData = GetLinkPostData(remoteLink);
                    // Each link is sent as its own POST to
                    // {JiraUrl}/rest/api/latest/issue/{IssueKey}/remotelink, with
                    // HttpStatusCode.Created passed as the expected response status.
                    jsonServiceWrapper.PostJson(
                        $"{synchronizationProfile.JiraUrl}/rest/api/latest/issue/{jiraIssueModel.IssueKey}/remotelink",
                        synchronizationProfile.JiraUser, synchronizationProfile.JiraPassword, postData,
                        HttpStatusCode.Created);
                }
            );
        }

        private object GetLinkPostData(RemoteLink remoteLink)
        {
            // Builds the shape {"object": {"url": ..., "title": ...}}. The @ prefix is needed only
            // because object is a C# keyword; the property name itself is object.
            return new
            {
                @object = new
                {
                    url = remoteLink.Url,
                    title = remoteLink.Title
                }
            };
        }
    }
}
