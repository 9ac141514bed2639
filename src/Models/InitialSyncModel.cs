/*
 * Carries a sync profile and a license together; the empty constructor leaves both null.
 */
using synchronizer.Domain.Entity;

namespace synchronizer.Models
{
	public class InitialSyncModel
	{
		public License License;

		public SyncProfile Profile { get; set; }
		public InitialSyncModel()
		{
		}
		public InitialSyncModel(SyncProfile profile, License license)
		{
			Profile = profile; 
			License = license;
		}
	}
}
