using Avalonia.Headless.XUnit;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>The macOS services that run on this machine through their native stand-ins.</summary>
public class PlatformServiceTests
{
    [AvaloniaFact]
    public void ThumbnailOfAPhotoFitsTheServiceSize()
    {
        var photo = Path.Combine(Directory.CreateTempSubdirectory().FullName, "photo.jpg");
        using (var bitmap = new SKBitmap(1200, 800))
        {
            bitmap.Erase(SKColors.Teal);
            using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
            File.WriteAllBytes(photo, data.ToArray());
        }

        var service = TestApp.Get<DalveTro.Interfaces.ISystemThumbnailService>();
        using var thumbnail = service.GetThumbnail(photo);

        Assert.NotNull(thumbnail);
        Assert.Equal(400, thumbnail.PixelSize.Width);
        Assert.Null(service.GetThumbnail(photo + ".missing"));
    }
}
