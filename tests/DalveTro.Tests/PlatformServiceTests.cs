/*
 * Asks the system thumbnail service for a thumbnail of a 1200 by 800 JPEG written to a new
 * temporary folder, and expects none for a path that does not exist.
 */
using Avalonia.Headless.XUnit;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>The macOS services that run on this machine through their native stand-ins.</summary>
public class PlatformServiceTests
{
    [AvaloniaFact]
    public void ThumbnailOfAPhotoIsMadeAndAMissingFileHasNone()
    {
        var photo = Path.Combine(Directory.CreateTempSubdirectory().FullName, "photo.jpg");
        File.WriteAllBytes(photo, TestImages.Jpeg(SKColors.Teal, 1200, 800));

        var service = TestApp.Get<DalveTro.Interfaces.ISystemThumbnailService>();
        using var thumbnail = service.GetThumbnail(photo);

        Assert.NotNull(thumbnail);
        Assert.Null(service.GetThumbnail(photo + ".missing"));
    }
}
