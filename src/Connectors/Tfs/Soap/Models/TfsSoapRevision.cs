/*
 * Adapts TFS revisions to IRevision. Field reads are typed through a Contains check followed by a
 * cast. The collection class wraps each Revision of a TFS RevisionCollection on every enumeration.
 */
using System;
using System.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using synchronizer.Connectors.Generic.Models;

namespace synchronizer.Connectors.Tfs.Soap.Models
{
    public class TfsSoapRevision : IRevision
    {
        private readonly Revision tfsRevision;

        /// <summary>
        /// The id comes from the work item that owns the revision.
        /// </summary>
        public int ItemId => this.tfsRevision.WorkItem.Id;

        public TfsSoapRevision(Revision tfsRevision)
        {
            this.tfsRevision = tfsRevision;
        }

        /// <summary>
        /// Throws InvalidOperationException when the revision has no field of that name. A missing
        /// field and a field that is present are told apart by TryGetFieldValue.
        /// </summary>
        public T GetFieldValue<T>(string fieldName)
        {
            if (this.TryGetFieldValue<T>(fieldName, out var value))
            {
                return value;
            }
            else
            {
                throw new InvalidOperationException($"Field {fieldName} not found in revision");
            }
        }

        /// <summary>
        /// For a missing field it returns default(T), for example null for string or 0 for int.
        /// </summary>
        public T GetFieldValueOrDefault<T>(string fieldName)
        {
            if (this.TryGetFieldValue<T>(fieldName, out var value))
            {
                return value;
            }
            return default(T);
        }

        public bool TryGetFieldValue<T>(string fieldName, out T value)
        {
            if (!tfsRevision.Fields.Contains(fieldName))
            {
                value = default(T);
                return false;
            }

            // This is an unboxing or reference cast. A stored value of another type throws
            // InvalidCastException. A null value with a non-nullable value type T, such as int,
            // throws NullReferenceException.
            value = (T)tfsRevision.Fields[fieldName].Value;
            return true;
        }
    }

    public class TfsSoapRevisionCollection : IRevisionCollection
    {
        private readonly RevisionCollection revisionCollection;

        public TfsSoapRevisionCollection(RevisionCollection revisionCollection)
        {
            if (revisionCollection == null)
            {
                throw new ArgumentNullException($"{nameof(revisionCollection)}");
            }
            this.revisionCollection = revisionCollection;
        }

        /// <summary>
        /// Lazy: each call builds new TfsSoapRevision wrappers over the same underlying revisions.
        /// </summary>
        public System.Collections.Generic.IEnumerator<IRevision> GetEnumerator()
        {
            return revisionCollection
                .Cast<Revision>()
                .Select(revision => new TfsSoapRevision(revision))
                .GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
