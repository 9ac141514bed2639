/*
 * Uses the .NET universal sortable "u" format, yyyy-MM-dd HH:mm:ssZ, which applies no time zone
 * conversion.
 */
namespace synchronizer.Tfs4jira2.Synchronization.Model
{
    public static class SynchronizerConstants
    {
        public const string InternalDateFormat = "u";
    }
}
