/*
 * Loads TFS work items by id from the work item store of a synchronization profile and wraps them
 * as TfsWorkItem objects. It also defines the link type record that TfsMetaData fills with a
 * reference name and two end labels.
 */
using log4net;
using synchronizer.Domain;
using synchronizer.Models.Tfs;
using synchronizer.Tfs4jira2.Synchronization.Sources.Tfs;
using TfsWorkItemTracking = synchronizer.Models.Tfs.TfsWorkItem;
using WorkItemStore = Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItemStore;

namespace synchronizer.Tfs4jira2.Synchronization.Sources
{
    public class TfsSource
    {
        private readonly WorkItemStore workItemStore;
        private readonly SynchronizationProfile synchronizationProfile;

        public TfsSource()
        {
        }

        public TfsSource(SynchronizationProfile synchronizationProfile)
        {
            this.synchronizationProfile = synchronizationProfile;
            workItemStore = new TfsWorkItemStore(this.synchronizationProfile).WorkItemStore;
        }

        /// <summary>
        /// TfsLinkType holds the link type's reference name. LabelA and LabelB hold its reverse and
        /// forward end names as set by TfsMetaData.
        /// </summary>
        public struct TfsLinkTypeWithLabels
        {
            public string TfsLinkType;
            public string LabelA;
            public string LabelB;
        }

        /// <summary>
        /// Each call fetches from the store and returns a new wrapper whose parent cache is empty.
        /// The store is set only by the profile constructor.
        /// </summary>
        public virtual TfsWorkItemTracking GetWorkItem(int workItemId)
        {
            Log.Debug($"Getting work item with id #{workItemId}");
            return new TfsWorkItemTracking(workItemStore.GetWorkItem(workItemId));
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(TfsSource));
    }
}
