/*
 * A minimal project handle made of a display name and a string identifier.
 */
namespace synchronizer.Connectors.Generic.Models
{
    public interface IProject
    {
        string Name { get; }
        string Id { get; }
    }
}
