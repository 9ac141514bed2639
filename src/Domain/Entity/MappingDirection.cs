namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Values of the int FieldMapping.MappingDirection column: bit 1 writes to Jira, bit 2 writes
    /// to TFS, bit 4 applies the mapping only when an item is created.
    /// </summary>
    public static class MappingDirection
    {
        /// <summary>
        /// Only writes to TFS, on create and update.
        /// </summary>
        public const int JiraToTfs = 2;

        /// <summary>
        /// Only writes to Jira, on create and update.
        /// </summary>
        public const int TfsToJira = 1;
    }
}
