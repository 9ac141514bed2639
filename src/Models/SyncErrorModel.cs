/*
 * Carries either a sync profile or an error text; each constructor sets one and leaves the other
 * null.
 */
using System;
using synchronizer.Domain.Entity;

namespace synchronizer.Models
{
    public class SyncErrorModel
    {
        public SyncErrorModel(SyncProfile profile)
        {
            Profile = profile;
        }

        public SyncErrorModel(String error)
        {
            Error = error;
        }

        public String Error { get; private set; }

        public SyncProfile Profile { get; private set; }
    }
}
