using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.Models;

/// <summary>One photo offered on the AI-tagging page, with its thumbnail and whether it is picked as a reference.</summary>
public partial class TagPhoto : ObservableObject
{
    [ObservableProperty]
    public partial string PhotoPath { get; set; } = null!;

    [ObservableProperty]
    public partial string PhotoName { get; set; } = null!;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    [ObservableProperty]
    public partial Bitmap? ThumbnailPhotoSource { get; set; }
}
