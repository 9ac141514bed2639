/*
 * Reads Jira data over the REST API: full issues, an issue's remote links, and the list of issue
 * link types. Issues are cached per instance by key, so GetIssue and GetIssueModel send at most
 * one request per key during this object's life. Remote links and link types are fetched again on
 * every call. All requests go through the JsonServiceWrapper with the profile's URL and
 * credentials.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Connectors.Jira.Models;
using synchronizer.Domain;
using synchronizer.Exceptions;
using synchronizer.Tfs4jira2.Synchronization.Model;
using synchronizer.Tfs4jira2.Services;
using log4net;
using synchronizer.Extensions;
using System;
using System.Net;
using synchronizer.Tfs4jira2.Exceptions;
using synchronizer.Tfs4jira2.Synchronization.RemoteLinks;

namespace synchronizer.Tfs4jira2.Synchronization.Sources
{       
    public class JiraSource
    {
        static readonly ILog Log = LogManager.GetLogger(typeof(JiraSource));

        /// <summary>
        /// Status 424 (Failed Dependency), attached to the configuration error raised when the link
        /// type endpoint is not found.
        /// </summary>
        const HttpStatusCode FailedDependency = (HttpStatusCode)424;
        
        /// <summary>
        /// Describes one Jira link type: its numeric id, with the inward text in LabelA and the
        /// outward text in LabelB.
        /// </summary>
        public struct JiraLinkTypeWithLabels
        {
            public int JiraLinkType;
            public string LabelA;
            public string LabelB;
        }

        readonly JsonServiceWrapper jsonServiceWrapper;
        readonly SynchronizationProfile synchronizationProfile;
        /// <summary>
        /// Stores issue JSON keyed by issue key. Entries are never removed, so a later change in
        /// Jira is not seen through the same instance.
        /// </summary>
        readonly Dictionary<string, JToken> alreadyLoadedIssues = new Dictionary<string, JToken>();

        public JiraSource(SynchronizationProfile synchronizationProfile) : this(synchronizationProfile, new JsonServiceWrapper())
        {
        }

        public JiraSource(SynchronizationProfile synchronizationProfile, JsonServiceWrapper jsonServiceWrapper)
        {
            this.synchronizationProfile = synchronizationProfile;
            this.jsonServiceWrapper = jsonServiceWrapper;
        }

        public virtual JToken GetIssue(string issueKey)
        {
            if (!alreadyLoadedIssues.ContainsKey(issueKey))
            {
                Log.Debug($"Loading issue {issueKey} from Jira");

                // The request expands renderedFields and changelog, and the _ parameter set to the
                // current ticks makes each request URL distinct.
                alreadyLoadedIssues[issueKey] = jsonServiceWrapper.GetJson(
                    $"{synchronizationProfile.JiraUrl}/rest/api/latest/issue/{issueKey}?expand=renderedFields,changelog&_={DateTime.Now.Ticks}",
                    synchronizationProfile.JiraUser, synchronizationProfile.JiraPassword);
            }
            return alreadyLoadedIssues[issueKey];
        }

        public virtual JiraIssueModel GetIssueModel(string issueKey, SynchronizationContext synchronizationContext)
        {
            var issueObject = GetIssue(issueKey);
            // Repeated calls for the same key build models over the same cached JToken instance.
            return new JiraIssueModel(synchronizationContext, issueObject);
        }

        public virtual IRemoteLinkCollection GetRemoteLinks(string issueKey)
        {
            var myResultsAsJson =
                jsonServiceWrapper.GetJson(
                    $"{synchronizationProfile.JiraUrl}/rest/api/latest/issue/{issueKey}/remotelink?changelog&_={DateTime.Now.Ticks}",
                    synchronizationProfile.JiraUser,
                    synchronizationProfile.JiraPassword);

            var jiraLinks = new JiraRemoteLinkCollection();
            // The response is read as a JSON array. Each entry's object.url and object.title
            // become one RemoteLink, kept in response order.
            myResultsAsJson.Value<JArray>().ForEach(link =>
            {
                var remoteLink = new RemoteLink(
                    link["object"]["url"].Value<string>(),
                    link["object"]["title"].Value<string>());
                jiraLinks.Add(remoteLink);
            });
            return jiraLinks;
        }
        
        public IList<JiraLinkTypeWithLabels> GetAvailableItemsLinkTypes()
        {
            Log.Debug("Loading issue link types from Jira");
            try
            {
                var myResultsAsJson =
                    jsonServiceWrapper.GetJson($"{synchronizationProfile.JiraUrl}/rest/api/latest/issueLinkType",
                        synchronizationProfile.JiraUser,
                        synchronizationProfile.JiraPassword);

                // Maps each issueLinkTypes entry. For example, id 3 with inward "is blocked by"
                // and outward "blocks" gives JiraLinkType 3, LabelA "is blocked by" and LabelB
                // "blocks".
                return myResultsAsJson["issueLinkTypes"].Select(issueLinkType =>
                    new JiraLinkTypeWithLabels
                    {
                        JiraLinkType = issueLinkType["id"].Value<int>(),
                        LabelA = issueLinkType["inward"].Value<string>(),
                        LabelB = issueLinkType["outward"].Value<string>(),
                    }).ToList();

            }
            catch (HttpNotFoundException e)
            {
                // A not-found response is rethrown as a configuration error that carries status
                // 424 and the original message. Other exceptions pass through unchanged.
                throw new ConfigurationHttpException(FailedDependency, e.Message);
            }
        }
    }
}
