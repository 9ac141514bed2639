/*
 * Initial synchronization state, where 0 is never started, 1 and 2 are running phases, and 8 to 12
 * are stopped outcomes.
 */
namespace synchronizer.Services
{
    public enum InitialSynchronizationStatus
    {
        NeverStarted = 0,
        RunningCreatePhase = 1,
        RunningRemovePhase = 2,
        StoppedDone = 8,
        StoppedManual = 9,
        StoppedErrorsLimit = 10,
        StoppedEvaluationLimit = 11,
        StoppedLicenseInvalid = 12
    }
}
