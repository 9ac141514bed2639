/*
 * Carries an error text, or a profile with its error count. Values not given to a constructor keep
 * their defaults, null or zero, and only Profile can be changed afterwards.
 */
using synchronizer.Domain.Entity;

namespace synchronizer.Models
{
    public class SyncProfileErrorModel
    {
        public SyncProfileErrorModel()
        {
        }

        public SyncProfileErrorModel(string error)
        {
            Error = error;
        }

        public SyncProfileErrorModel(SyncProfile profile, int errorCount)
        {
            Profile = profile;
            ErrorCount = errorCount;
        }

        public string Error { get; private set; }

        public SyncProfile Profile { get; set; }

        public int ErrorCount { get; private set; }
    }
}
