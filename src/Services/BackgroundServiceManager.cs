/*
 * Keeps the registered background services in a fixed list and runs Start or Stop on each, in the
 * order they were given. Each failure is logged and swallowed, so one service that throws does not
 * keep the others from starting or stopping.
 */
using DalveTro.Interfaces;
using Serilog;

namespace DalveTro.Services;

/// <summary>Starts every registered background service after log-in and stops them at log-out.</summary>
public class BackgroundServiceManager(IEnumerable<IBackgroundService> services)
{
    private readonly List<IBackgroundService> _services = services.ToList();

    public void StartServices() => ForEach(service => service.Start(), "start");

    public void StopServices() => ForEach(service => service.Stop(), "stop");

    private void ForEach(Action<IBackgroundService> action, string verb)
    {
        foreach (var service in _services)
        {
            try
            {
                action(service);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Could not {Verb} {Service}", verb, service.GetType().Name);
            }
        }
    }
}
