/*
 * A RemoteLink collection that can be filled from a list and can merge another collection, adding
 * only the links it lacks.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using synchronizer.Extensions;

namespace synchronizer.Tfs4jira2.Synchronization.RemoteLinks
{
    public class RemoteLinksCollection: Collection<RemoteLink>
    {
        public RemoteLinksCollection() : this(new List<RemoteLink>())
        {
        }

        public RemoteLinksCollection(IList<RemoteLink> linksToAdd)
        {
            linksToAdd.ForEach(Add);
        }

        /// <summary>
        /// Each missing link is added as a new RemoteLink built from the incoming one. Contains
        /// sees links added earlier in the loop, so duplicates in the source are added once.
        /// </summary>
        public void AddMissingRemoteLinks(RemoteLinksCollection collectionToMergeWith)
        {
            collectionToMergeWith.ForEach(remoteLink =>
                {
                    if (!Contains(remoteLink))
                    {                    
                        Add(new RemoteLink(remoteLink));
                    }
                }
            );
        }
    }
}
