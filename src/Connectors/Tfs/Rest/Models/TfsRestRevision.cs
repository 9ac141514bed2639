/*
 * Wraps one revision's field dictionary with typed reads. TryGetFieldValue reports a missing field
 * with false, GetFieldValue throws InvalidOperationException for it, and GetFieldValueOrDefault
 * returns default(T).
 */
using synchronizer.Connectors.Generic.Models;
using System;
using System.Collections.Generic;

namespace synchronizer.Connectors.Tfs.Rest.Models
{
    public class TfsRestRevision : IRevision
    {
        private readonly IDictionary<string, object> fields;

        public TfsRestRevision(int? itemId, IDictionary<string, object> fields)
        {
            // Both a missing item id and a null field dictionary are rejected up front.
            if (!itemId.HasValue)
            {
                throw new ArgumentNullException(nameof(itemId));
            }

            if (fields == null)
            {
                throw new ArgumentNullException(nameof(fields));
            }

            ItemId = itemId.Value;
            this.fields = fields;
        }

        public int ItemId { get; }

        public T GetFieldValue<T>(string fieldName)
        {
            if (TryGetFieldValue(fieldName, out T result))
            {
                return result;
            }
            throw new InvalidOperationException($"Field {fieldName} not found in revision");
        }
        public T GetFieldValueOrDefault<T>(string fieldName)
        {
            if (TryGetFieldValue(fieldName, out T result))
            {
                return result;
            }

            return default(T);
        }

        public bool TryGetFieldValue<T>(string fieldName, out T value)
        {
            if (!fields.Keys.Contains(fieldName))
            {
                value = default(T);
                return false;
            }

            // This is a plain cast from object, so a boxed value must be exactly T; a boxed long
            // read as int throws InvalidCastException. A stored null read as a non-nullable value
            // type also throws, even from GetFieldValueOrDefault.
            value = (T)fields[fieldName];
            return true;
        }
    }
}
