/*
 * Collects the hyperlink URLs of a work item as RemoteLink values. One constructor takes every
 * relation whose Rel is exactly "Hyperlink". Add and AddRange append further links, skipping any
 * that are already present.
 */
using LanguageExt;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Tfs4jira2.Synchronization.RemoteLinks;
using System.Collections.Generic;

namespace synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestRemoteLinkCollection : IRemoteLinkCollection
    {
        private const string RELATION_TYPE = "Hyperlink";
        private readonly IList<RemoteLink> remoteLinksCollection = new List<RemoteLink>();

        /// <summary>
        /// Parameterless constructor starts with no links.
        /// </summary>
        public TfsRestRemoteLinkCollection()  { }

        public TfsRestRemoteLinkCollection(IList<WorkItemRelation> relations)
        {
            // A null relation list leaves the collection empty instead of throwing.
            if (relations.IsNull())
            {
                return;
            }

            foreach (WorkItemRelation relation in relations)
            {
                if (IsHyperLink(relation))
                {
                    remoteLinksCollection.Add(new RemoteLink(relation.Url));
                }
            }
        }

        public void Add(RemoteLink remoteLink)
        {
            // Presence is decided by RemoteLink's equality, and what is stored is a RemoteLink
            // constructed from the argument; the relations constructor adds without this check.
            if (!remoteLinksCollection.Contains(remoteLink))
            {
                remoteLinksCollection.Add(new RemoteLink(remoteLink));
            }
        }

        public void AddRange(IRemoteLinkCollection linkCollection)
        {
            foreach (RemoteLink link in linkCollection)
            {
                Add(link);
            }
        }

        private bool IsHyperLink(WorkItemRelation relation)
        {
            return RELATION_TYPE.Equals(relation.Rel);
        }

        public IEnumerator<RemoteLink> GetEnumerator()
        {
            return remoteLinksCollection.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
