/*
 * Holds a project's id and name; Repository exposes the name.
 */
namespace synchronizer.Models.Git
{
    public class Project
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
