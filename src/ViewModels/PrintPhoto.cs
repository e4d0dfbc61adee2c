using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.ViewModels;

/// <summary>One photo or PDF of the on-site printing folder; the thumbnail arrives later on the UI thread.</summary>
public partial class PrintPhoto : ObservableObject
{
    public string PhotoPath { get; set; } = string.Empty;
    public string PhotoName { get; set; } = string.Empty;

    [ObservableProperty]
    private Bitmap? thumbnailPhotoSource;

    [ObservableProperty]
    private bool isSelected;

    private Bitmap? _previewPhotoSource;

    /// <summary>The hover preview, loaded on first read and kept, as <see cref="PrintJob.PreviewPhotoSource"/>.</summary>
    public Bitmap? PreviewPhotoSource => _previewPhotoSource ??= Helpers.PdfPreviewHelper.CreateHoverPreview(PhotoPath);
}
