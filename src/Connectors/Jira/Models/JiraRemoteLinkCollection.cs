/*
 * Accumulates remote links in insertion order and merges other link collections into it.
 */
using System.Collections;
using System.Collections.Generic;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Tfs4jira2.Synchronization.RemoteLinks;

namespace synchronizer.Connectors.Jira.Models
{
    public class JiraRemoteLinkCollection: IRemoteLinkCollection
    {
        private readonly IList<RemoteLink> remoteLinkCollection;

        public JiraRemoteLinkCollection()
        {
            remoteLinkCollection = new List<RemoteLink>();
        }

        /// <summary>
        /// Appends without any duplicate check, unlike AddRange.
        /// </summary>
        public void Add(RemoteLink remoteLink)
        {
            remoteLinkCollection.Add(remoteLink);
        }

        public void AddRange(IRemoteLinkCollection linkCollection)
        {
            // An incoming link is skipped when Contains finds it already present; otherwise a new
            // RemoteLink built from it is stored, not the incoming instance.
            foreach (var linkCollectionItem in linkCollection)
            {
                if (!remoteLinkCollection.Contains(linkCollectionItem))
                {
                    Add(new RemoteLink(linkCollectionItem));
                }
            }
        }

        #region IEnumerable
        /// <summary>
        /// Enumerates the live backing list, so adding during enumeration throws.
        /// </summary>
        public IEnumerator<RemoteLink> GetEnumerator()
        {
            return remoteLinkCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
