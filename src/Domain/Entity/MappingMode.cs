namespace synchronizer.Domain.Entity
{
    /// <summary>
    /// Values of the int FieldMapping.MappingMode column that callers name.
    /// </summary>
    public static class MappingMode
    {
        /// <summary>
        /// Values are translated through the mapping's value mappings.
        /// </summary>
        public const int MapValues = 2;

        /// <summary>
        /// The value is copied by its id (e.g. a sprint's id) rather than its name.
        /// </summary>
        public const int ById = 4;
    }
}
