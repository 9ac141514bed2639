/*
 * Sorts a work item's relations into Git commit links and TFVC changeset links. The constructor
 * copies the relations and seeds Links with empty Commit and Changeset lists. Fetch then asks the
 * server for the work artifact link types and keeps only Git commit and VersionControl changeset
 * types. It files each relation's URL under the artifact type whose link type name equals the
 * relation's name attribute. Links stays empty until Fetch runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LanguageExt;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Tfs.Rest.Fetching;
using synchronizer.Tfs4jira2.Utils;

namespace synchronizer.Connectors.Tfs.Rest.Models.Links
{
    public class TfsRestVersionControlLinkCollection: IFetchable
    {
        private readonly IList<WorkItemRelation> relations;
        private readonly SafeVssConnection safeVssConnection;
        private const string COMMIT_ARTIFACT_TYPE = "Commit";
        private const string CHANGESET_ARTIFACT_TYPE = "Changeset";
        private const string GIT_TOOL_TYPE = "Git";
        private const string VERSION_CONTROL_TOOL_TYPE = "VersionControl";
        private const string NAME_ATTRIBUTE = "name";

        /// <summary>
        /// The only keys are Commit and Changeset, and the values hold relation URLs.
        /// </summary>
        public Dictionary<string, List<string>> Links { get; } 

        public TfsRestVersionControlLinkCollection(
            IEnumerable<WorkItemRelation> relations,
            SafeVssConnection safeVssConnection)
        {
            // A null relation list is treated as empty, so Fetch returns without making a server
            // call.
            if (relations == null)
                relations = Enumerable.Empty<WorkItemRelation>();
            
            if (safeVssConnection == null)
                throw new ArgumentNullException(nameof(safeVssConnection));

            this.relations = relations.ToList();
            this.safeVssConnection = safeVssConnection;
            Links = new Dictionary<string, List<string>>
            {
                {COMMIT_ARTIFACT_TYPE, new List<string>()},
                {CHANGESET_ARTIFACT_TYPE, new List<string>()},
            };
        }


        public async Task Fetch(CancellationToken cancellationToken)
        {
            // With no relations, no link types are requested from the server.
            if (relations.IsNullOrEmpty())
            {
                return;
            }

            WorkItemTrackingHttpClient trackingHttpClient = safeVssConnection.GetClient<WorkItemTrackingHttpClient>();
            IEnumerable<WorkArtifactLink> versionControlLinks = await GetVersionControlArtifactLinks(trackingHttpClient, cancellationToken);
            
            // Links is not reset, so each Fetch call appends the matching URLs again.
            foreach (WorkItemRelation relation in relations)
            {
                // Only Commit and Changeset artifact types pass the filter, so the key looked up
                // always exists in Links.
                GetAssociatedVersionControlArtifactLink(relation, versionControlLinks)
                    .IfSome(artifactLink => Links[artifactLink.ArtifactType].Add(relation.Url));
            }
        }

        private async Task<IEnumerable<WorkArtifactLink>> GetVersionControlArtifactLinks(
            WorkItemTrackingHttpClient workItemHttpClient, 
            CancellationToken cancellationToken)
        {
            List<WorkArtifactLink> workArtifactLinkTypesAsync = await workItemHttpClient
                .GetWorkArtifactLinkTypesAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            return workArtifactLinkTypesAsync.Filter(link => IsGitCommitLink(link) || IsChangesetLink(link));
        }

        private Option<WorkArtifactLink> GetAssociatedVersionControlArtifactLink(
            WorkItemRelation relation,
            IEnumerable<WorkArtifactLink> versionControlArtifactLinks)
        {
            // A relation without a name attribute cannot be matched and yields None.
            if (!relation.Attributes.ContainsKey(NAME_ATTRIBUTE))
                return Option<WorkArtifactLink>.None;

            // Equals against the attribute object matches only a string with the same characters,
            // case-sensitively. No match gives null, which the implicit conversion turns into
            // None.
            return versionControlArtifactLinks
                .FirstOrDefault(link => link.LinkType.Equals(relation.Attributes[NAME_ATTRIBUTE]));
        }

        private static bool IsChangesetLink(WorkArtifactLink link)
        {
            return link.ArtifactType.Equals(CHANGESET_ARTIFACT_TYPE) &&
                   link.ToolType.Equals(VERSION_CONTROL_TOOL_TYPE);
        }

        /// <summary>
        /// Example: ArtifactType Commit with ToolType Git passes, but Commit with ToolType
        /// VersionControl does not.
        /// </summary>
        private static bool IsGitCommitLink(WorkArtifactLink link)
        {
            return link.ArtifactType.Equals(COMMIT_ARTIFACT_TYPE) && link.ToolType.Equals(GIT_TOOL_TYPE);
        }
    }
}
