using DalveTro.Clients;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>Team Photos' background removal against the remove.bg stand-in (DALVETRO_REMOVEBG_URL); the cloud way
/// (a signed S3 link) runs in PhotosPagesTests.TeamPhotosRemoveBgFromCloudAndJustCopy.</summary>
public class PhotosRemoveBgTests
{
    private static RemoveBGClient CreateClient() =>
        new(TestApp.Get<IHttpClientFactory>()); // as Team Photos makes it

    /// <summary>A 60x40 white picture with a 20x10 red subject, as a PNG.</summary>
    private static byte[] PictureWithSubject()
    {
        using var bitmap = new SKBitmap(60, 40);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            canvas.DrawRect(new SKRect(30, 20, 50, 30), new SKPaint { Color = SKColors.Red });
        }
        return SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);

    [Fact]
    public async Task LocalPhotoComesBackAsAPngCroppedToTheSubject()
    {
        var input = TempFile("team.png");
        await File.WriteAllBytesAsync(input, PictureWithSubject());
        var output = TempFile("team-nobg.png");
        using var client = CreateClient();

        await client.RemoveBackGroundLocalImage(input, output, "Auto", cropToSubject: true);

        using var result = SKBitmap.Decode(output);
        Assert.Equal((20, 10), (result.Width, result.Height));
    }

    [Fact]
    public async Task ServerErrorBecomesRemoveBGExceptionWithTheServersTitle()
    {
        var input = TempFile("not-a-photo.jpg");
        await File.WriteAllTextAsync(input, "not an image");
        var output = TempFile("out.png");
        using var client = CreateClient();

        var ex = await Assert.ThrowsAsync<RemoveBGException>(() => client.RemoveBackGroundLocalImage(input, output, "Auto", false));

        Assert.Contains("Failed to read image", ex.Message);
        Assert.Contains("BadRequest", ex.Message);
        Assert.False(File.Exists(output));
    }
}
