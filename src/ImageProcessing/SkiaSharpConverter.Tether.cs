using Avalonia.Media.Imaging;

namespace DalveTro.ImageProcessing;

public partial class SkiaSharpConverter
{
    /// <summary>The tether page's preview of a downloaded photo: at most 800 px a side; null when the bytes are no image.</summary>
    public Bitmap? CreatePreview(byte[] imageBytes) => CreateThumbnailImageSourceFromBytes(imageBytes, 800);
}
