/*
 * Accesses fields by name through an untyped read-write indexer, with lookups for existence,
 * reference name, default value and allowed-value lists.
 */
namespace synchronizer.Connectors.Generic.Models
{
    public interface IFields
    {
        object this[string fieldName] { get; set; }

        bool AllowedValuesContain(string fieldName, string fieldValue);
        bool Contains(string fieldName);
        string ReferenceName(string fieldName);
        object DefaultValue(string fieldName);
        bool HasAllowedValues(string fieldName);
    }
}
