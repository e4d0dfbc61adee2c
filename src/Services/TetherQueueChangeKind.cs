/*
 * Kinds of tether queue change: initialized, enqueued, paused, skipped, completed, failure
 * changed.
 */
namespace DalveTro.Services
{
    public enum TetherQueueChangeKind
    {
        Initialized,
        Enqueued,
        Paused,
        Skipped,
        Completed,
        FailureChanged
    }
}
