// Stand-in for the Projektanker.Icons.Avalonia package (not served here): only the members this program calls.
namespace Projektanker.Icons.Avalonia;

/// <summary>
/// Keeps the registered providers; with no icon art here, nothing reads them.
/// </summary>
public sealed class IconProvider
{
    private readonly List<object> _providers = new();

    public static IconProvider Current { get; } = new();

    public IconProvider Register<TProvider>() where TProvider : class, new()
    {
        _providers.Add(new TProvider());
        return this;
    }
}
