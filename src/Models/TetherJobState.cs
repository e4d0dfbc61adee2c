/*
 * Three tether job states: queued, paused or skipped.
 */
namespace DalveTro.Models
{
    public enum TetherJobState
    {
        Queued,
        Paused,
        Skipped
    }
}
