namespace synchronizer.Tfs4jira2.Utils
{
    /// <summary>
    /// FieldMapping.MappingMode values as an enum; cast to int to compare with the column.
    /// </summary>
    public enum EMappingMode
    {
        /// <summary>
        /// Values are translated through value mappings (mode 2); with "-skip-" as default,
        /// unmapped values are skipped.
        /// </summary>
        NOT_EQUAL_WITH_SKIP = 2
    }
}
