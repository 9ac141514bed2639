/*
 * Keeps two lists for a work item's links. One is the wrapped untyped link list, which gets the
 * writes. The other is a RemoteLink list built from its Hyperlink entries, which is used for
 * enumeration and duplicate checks. Add writes to both lists, so they stay in step.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Generic.Models;
using synchronizer.Tfs4jira2.Synchronization.RemoteLinks;

namespace synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapRemoteLinkCollection: IRemoteLinkCollection
    {
        private readonly IList tfsSoapItemLinks;
        private readonly IList<RemoteLink> remoteLinkCollection;

        /// <summary>
        /// Both lists start empty, so the Hyperlinks that are added go to a private list that no
        /// work item sees.
        /// </summary>
        public TfsSoapRemoteLinkCollection()
        {
            this.tfsSoapItemLinks = new List<Hyperlink>() as IList;
            this.remoteLinkCollection = new List<RemoteLink>();
        }

        public TfsSoapRemoteLinkCollection(IList tfsSoapItemLinks)
        {
            this.tfsSoapItemLinks = tfsSoapItemLinks;
            this.remoteLinkCollection = new List<RemoteLink>();
            // Only Hyperlink entries are mirrored. Other link kinds stay in the wrapped list but
            // are never enumerated.
            foreach (var hyperlink in tfsSoapItemLinks.OfType<Hyperlink>())
            {
                this.remoteLinkCollection.Add(new RemoteLink(hyperlink.Location));
            }
        }

        public void Add(RemoteLink remoteLink)
        {
            // The duplicate check uses RemoteLink equality on the mirrored list. A link already
            // present adds nothing to either list.
            if (!this.remoteLinkCollection.Contains(remoteLink))
            {
                this.remoteLinkCollection.Add(new RemoteLink(remoteLink));
                this.tfsSoapItemLinks.Add(new Hyperlink(remoteLink.Url));
            }
        }

        /// <summary>
        /// Each link goes through Add, so duplicates in the source are skipped.
        /// </summary>
        public void AddRange(IRemoteLinkCollection linkCollection)
        {
            foreach (RemoteLink remoteLink in linkCollection)
            {
                Add(remoteLink);
            }
        }

        public IEnumerator<RemoteLink> GetEnumerator()
        {
            return this.remoteLinkCollection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
