// Stand-in for the Projektanker.Icons.Avalonia.FontAwesome package (not served here): only the members this program calls.
namespace Projektanker.Icons.Avalonia.FontAwesome;

public sealed class FontAwesomeIconProvider
{
}
