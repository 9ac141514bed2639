/*
 * Persisted copy of one TFS check-in note, name and value, with the value cut to its
 * 4000-character column. TfsChangeSet creates these while it scans each changeset.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.TeamFoundation.VersionControl.Client;
using synchronizer.Extensions;

namespace synchronizer.Domain.scan
{
    public class TfsCheckinNote
    {
        public TfsCheckinNote(CheckinNoteFieldValue cnote)
        {
            Name = cnote.Name;
            Value = cnote.Value.Truncate(4000);
        }

        public TfsCheckinNote() {}

        public int Id { get; set; }

        [MaxLength(500)]
        public string Name { get; set; }

        [MaxLength(4000)]
        public string Value { get; set; }

        public virtual TfsChangeSet TfsChangeSet { get; set; }
    }
}
