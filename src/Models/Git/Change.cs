/*
 * Pairs a version control change type with the item it affected.
 */
using Microsoft.TeamFoundation.VersionControl.Client;

namespace synchronizer.Models.Git
{
    public class Change
    {
        public ChangeType ChangeType { get; set; }
        public Item Item { get; set; }
    }
}
