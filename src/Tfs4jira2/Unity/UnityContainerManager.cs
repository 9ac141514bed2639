using Unity;
using synchronizer.Unity;

namespace synchronizer.Tfs4jira2.Unity
{
    /// <summary>
    /// Hands out the container that UnityConfigurator wires.
    /// </summary>
    public class UnityContainerManager
    {
        public IUnityContainer GetContainer()
        {
            return UnityConfigurator.GetContainer();
        }
    }
}
