namespace DalveTro.Interfaces;

/// <summary>Work that runs in the background from log-in to log-out.</summary>
public interface IBackgroundService
{
    void Start();
    void Stop();
}
