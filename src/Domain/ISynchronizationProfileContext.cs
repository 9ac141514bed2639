/*
 * An Entity Framework context holding sync profiles with their field and value mappings, plus
 * synchronization records and errors. Every set here has both a getter and a setter.
 */
using System;
using System.Data.Entity;
using synchronizer.Domain.Entity;

namespace synchronizer.Domain
{
    public interface ISynchronizationProfileContext : ISynchronizerContext, IDisposable
    {
        // synchronization profiles

        DbSet<SyncProfile> Profiles { get; set; }

        // profile detail entries

        DbSet<FieldMapping> FieldMappings { get; set; }
        DbSet<ValueMapping> ValueMappings { get; set; }

        // synchronization errors

        DbSet<SynchronizationError> SynchronizationErrors { get; set; }

        /// <summary>
        /// Changes to any of these sets are written through SaveChanges, inherited from
        /// ISynchronizerContext.
        /// </summary>
        DbSet<Synchronization> Synchronizations { get; set; }
    }
}
