/*
 * Contract for checking one string against its permitted values.
 */
namespace synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Jira
{
    public interface AllowedValues
    {
        void Check(string value);
    }
}
