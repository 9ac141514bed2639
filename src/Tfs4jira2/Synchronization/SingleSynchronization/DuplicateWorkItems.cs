/*
 * Keeps the first occurrence of each TFS work item id and rejects repeats; the id set persists
 * across calls on the same instance, so an id passes only once.
 */
using System.Collections.Generic;
using synchronizer.Connectors.Generic.Models;

namespace synchronizer.Tfs4jira2.Synchronization.SingleSynchronization
{
    public class DuplicateWorkItems
    {
        private readonly HashSet<int> proccessedWorkItemIds = new HashSet<int>();

        public bool NotADuplicate(IItem wi)
        {
            int id = wi.Id;
            if (proccessedWorkItemIds.Contains(id))
            {
                // Do not sync duplicate work items!
                return false;
            }
            proccessedWorkItemIds.Add(id);
            return true;
        }
    }
}
