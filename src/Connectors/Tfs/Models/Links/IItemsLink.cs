/*
 * A link to another item by id, with a link type and a settable direction flag.
 */
namespace synchronizer.Connectors.Tfs.Models.Links
{
    public interface IItemsLink
    {
        int DestinationItemId { get; }
        string LinkType { get; }

        bool IsReversedDirection { get; set; }
    }
}
