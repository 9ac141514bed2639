/*
 * One revision of an item, read by field name through generic getters, including an OrDefault
 * variant and a Try variant with a bool result and an out value.
 */
namespace synchronizer.Connectors.Generic.Models
{
    public interface IRevision
    {
        int ItemId { get; }
        T GetFieldValue<T>(string fieldName);
        T GetFieldValueOrDefault<T>(string fieldName);
        bool TryGetFieldValue<T>(string fieldName, out T value);
    }
}
