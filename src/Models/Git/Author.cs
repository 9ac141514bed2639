/*
 * Holds a Git author's name; Commit reads it through AuthorName.
 */
namespace synchronizer.Models.Git
{
    public class Author
    {
        public string Name { get; set; }
    }
}
