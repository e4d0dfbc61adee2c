using Amazon.S3;
using Amazon.S3.Model;
using DalveTro.Clients;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>Team Photos' background removal against the remove.bg stand-in (DALVETRO_REMOVEBG_URL).</summary>
public class PhotosRemoveBgTests
{
    private static RemoveBGClient CreateClient() =>
        new(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());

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
    public async Task CloudPhotoIsFetchedFromItsSignedUrl()
    {
        var services = new ServiceCollection();
        AwsBootstrapper.RegisterAwsClients(services);
        var provider = services.BuildServiceProvider();
        var key = $"Events/T100/5030/5031/HiRes/removebg-{Guid.NewGuid():N}.png";
        await provider.GetRequiredService<IAmazonS3>().PutObjectAsync(new PutObjectRequest
        {
            BucketName = Global.HiResAwsBucket, Key = key, InputStream = new MemoryStream(PictureWithSubject()), UseChunkEncoding = false,
        });
        var url = await provider.GetRequiredService<S3Helper>().GeneratePreSignedURL(Global.HiResAwsBucket, key, TimeSpan.FromMinutes(10));
        var output = TempFile("cloud-nobg.png");
        using var client = CreateClient();

        await client.RemoveBackGroundCloudUrl(url, output, "Auto", cropToSubject: false);

        using var result = SKBitmap.Decode(output);
        Assert.Equal((60, 40), (result.Width, result.Height));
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
