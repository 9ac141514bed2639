/*
 * A TFS link type, given by its reference name and the names of its forward and reverse ends.
 */
namespace synchronizer.Connectors.Tfs.Models.Links
{
    public interface ITfsWorkItemLinkType
    {
        string ReferenceName { get; }
        string ReversedEndName { get; }
        string ForwardEndName { get; }
    }
}
