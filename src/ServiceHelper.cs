using Microsoft.Extensions.DependencyInjection;

namespace DalveTro;

/// <summary>
/// Every call reads App.Services, so the container must be built before the first call. Resolution
/// behaviour comes from the container itself.
/// </summary>
public static class ServiceHelper
{
    /// <summary>
    /// Gets a required service from the DI container.
    /// Throws if the service is not registered.
    /// </summary>
    public static TService GetRequiredService<TService>()
        where TService : notnull
        => App.Services.GetRequiredService<TService>();

    /// <summary>
    /// Gets an optional service from the DI container.
    /// Returns null if the service is not registered.
    /// </summary>
    public static TService? GetService<TService>()
        => App.Services.GetService<TService>();

    /// <summary>
    /// Gets a keyed service from the DI container.
    /// </summary>
    public static TService? GetKeyedService<TService>(object key)
        where TService : notnull
        => App.Services.GetKeyedService<TService>(key);
}
