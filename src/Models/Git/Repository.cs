/*
 * Describes a repository by id, name and owning project. ProjectName reads the project's name, or
 * an empty string when Project is null.
 */
namespace synchronizer.Models.Git
{
    public class Repository
    {
        public string Id { get; set; }

        public string Name { get; set; }
        public Project Project { get; set; }
        public string ProjectName {
            get
            {
                if (Project == null)
                {
                    return "";
                }
                return Project.Name;
            }
        }

        public Repository(string id, string name, string projectName)
        {
            Id = id;
            Name = name;
            // Only the project name is known here, so the created Project has no Id.
            Project = new Project()
            {
                Name = projectName
            };
        }
    }
}
