/*
 * Wraps a TFS WorkItemLinkType, exposing its reference name and reverse end. The internal
 * constructor limits wrapping real types to this assembly.
 */
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace synchronizer.Models.Tfs
{
    public class TfsWorkItemLinkType
    {
        private readonly WorkItemLinkType workItemLinkType;

        internal TfsWorkItemLinkType(WorkItemLinkType workItemLinkType)
        {
            this.workItemLinkType = workItemLinkType;
        }

        public TfsWorkItemLinkType()
        {
        }

        public virtual string ReferenceName => workItemLinkType.ReferenceName;
        public virtual WorkItemLinkTypeEnd ReverseEnd => workItemLinkType.ReverseEnd;
    }
}
