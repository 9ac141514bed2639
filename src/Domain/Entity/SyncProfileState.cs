/*
 * The lifecycle state of a sync profile. Members take the values 0, 1 and 2 in declaration order,
 * so default(SyncProfileState) is Draft.
 */
namespace synchronizer.Domain.Entity
{
    public enum SyncProfileState { Draft, Disabled, Enabled }
}
