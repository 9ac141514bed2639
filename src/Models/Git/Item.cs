/*
 * Describes a Git item by its path and type, blob or tree.
 */
namespace synchronizer.Models.Git
{
    public class Item
    {
        public string Path { get; set; }
        public GitItemType Type { get; set; }
        public enum GitItemType { Blob = 0, Tree = 1 };
    }
}
