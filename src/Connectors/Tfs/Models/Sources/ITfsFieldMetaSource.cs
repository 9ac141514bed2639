/*
 * Answers questions about the TFS side of a field mapping: whether it is a user-name field, and
 * what its metadata is.
 */
using System.Threading;
using synchronizer.Domain.Entity;

namespace synchronizer.Connectors.Tfs.Models.Sources
{
    public interface ITfsFieldMetaSource
    {
        bool IsTfsUserNameField(FieldMapping fieldMapping, CancellationToken cancellationToken);
        TfsFieldMeta GetFieldMetadata(FieldMapping mapping, CancellationToken cancellationToken);
    }
}
