/*
 * Bindable state of one import source: its path, type, image count, sizes, an ingestion lock and
 * any QR code file found. ImportItemComparer treats items as equal when their paths match,
 * ignoring case, so sets and Distinct keep one item per path.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.Models;

public partial class ImportItem : ObservableObject
{
    [ObservableProperty]
    public partial string Path { get; set; } = null!;

    [ObservableProperty]
    public partial ItemType Type { get; set; }

    [ObservableProperty]
    public partial int ImageCount { get; set; }

    [ObservableProperty]
    public partial double AverageImageSize { get; set; }

    [ObservableProperty]
    public partial long TotalSize { get; set; }

    [ObservableProperty]
    public partial bool IsIngestionLocked { get; set; }

    [ObservableProperty]
    public partial bool IsQRCodeFound { get; set; }

    [ObservableProperty]
    public partial string QRCodeFilePath { get; set; } = null!;
}

public sealed class ImportItemComparer : IEqualityComparer<ImportItem>
{
    /// <summary>
    /// The private constructor leaves Instance as the only way to get this comparer.
    /// </summary>
    private ImportItemComparer()
    {
    }

    public static ImportItemComparer Instance { get; } = new ImportItemComparer();

    /// <summary>
    /// Two null items, or a null item and one whose Path is null, compare equal, since both sides
    /// give a null path.
    /// </summary>
    public bool Equals(ImportItem? x, ImportItem? y) =>
        StringComparer.OrdinalIgnoreCase.Equals(x?.Path, y?.Path);

    /// <summary>
    /// A null Path is hashed as an empty string, because StringComparer.GetHashCode throws on null.
    /// </summary>
    public int GetHashCode(ImportItem obj) =>
        StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Path ?? "");
}
