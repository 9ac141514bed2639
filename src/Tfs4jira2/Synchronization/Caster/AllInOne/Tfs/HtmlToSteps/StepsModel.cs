namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes
{
    /// <summary>
    /// Holds what the HTML node converters collect for the test steps of one synchronization;
    /// it is built with the SynchronizationContext it belongs to.
    /// </summary>
    public class StepsModel
    {
        public SynchronizationContext Context { get; }

        public StepsModel(SynchronizationContext context)
        {
            Context = context;
        }
    }
}
