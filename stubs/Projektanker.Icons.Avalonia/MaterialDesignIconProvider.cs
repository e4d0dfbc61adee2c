// Stand-in for the Projektanker.Icons.Avalonia.MaterialDesign package (not served here): only the members this program calls.
namespace Projektanker.Icons.Avalonia.MaterialDesign;

public sealed class MaterialDesignIconProvider
{
}
