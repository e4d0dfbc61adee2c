/*
 * Six job states: new, queued, started, failed, paused and completed.
 */
namespace DalveTro.Models
{
    public enum JobStatus
    {
        New,
        Queued,
        Started,
        Failed,
        Paused,
        Completed
    }
}
