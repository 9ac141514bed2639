/*
 * Immutable TFS project identity that exposes its id and name through IProject; the constructor
 * takes id before name.
 */
using synchronizer.Connectors.Generic.Models;

namespace synchronizer.Connectors.Tfs.Models.Links
{
    public class TfsProject: IProject
    {
        public string Name { get; }
        public string Id { get; }

        public TfsProject(string id, string name)
        {
            Name = name;
            Id = id;
        }
    }
}
