namespace DalveTro.Models
{
    /// <summary>
    /// NotProcessed is the zero value, so it is the default for new items.
    /// </summary>
    public enum PlayerItemStatus
    {
        NotProcessed,
        Processed,
        Error,

        // A roster's "Photographed" column reads as these.
        AlreadyPhotographed = Processed,
        NotCompleted = NotProcessed
    }
}
