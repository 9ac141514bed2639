using System;

namespace synchronizer.Exceptions
{
    /// <summary>
    /// The TFS work item does not exist or the user may not read it.
    /// </summary>
    public class ItemNotFoundException : Exception
    {
        public int ItemId { get; }

        public ItemNotFoundException(int itemId) : base($"TFS work item {itemId} not found or access denied")
        {
            ItemId = itemId;
        }
    }
}
