/*
 * Bit flags, so SaveSynchronization | SaveError equals 3 and means both.
 */
using System;

namespace synchronizer.Services
{
    [Flags]
    public enum SaveSynchronizationFlags
    {
        SaveSynchronization = 1,
        SaveError = 2
    }
}
