using Amazon.S3;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>A tether photo in the S3 stand-in: stored as the file's bytes, linked by a SigV4 link.</summary>
public class TetherS3UploadTests
{
    [Fact]
    public async Task UploadedPhotoIsTheFileAndItsWeekLongLinksAreSigV4()
    {
        var services = new ServiceCollection();
        AwsBootstrapper.RegisterAwsClients(services);
        await using var provider = services.BuildServiceProvider();
        var s3 = provider.GetRequiredService<S3Helper>();
        using var dir = new TempDir();
        var photo = dir.File("shot.jpg");
        File.WriteAllBytes(photo, TestImages.Jpeg(SKColors.Orange, 320, 240));
        var key = $"T100/tether-tests/{Guid.NewGuid():N}.jpg";

        await s3.UploadFileAsync(Global.HiResAwsBucket, key, photo);

        // Not in aws-chunked frames, which the stand-in would keep as part of the photo.
        Assert.Equal(File.ReadAllBytes(photo), await s3.DownloadBytesAsync(Global.HiResAwsBucket, key));
        for (var i = 0; i < 20; i++)
            Assert.Contains("X-Amz-Signature=", await s3.GeneratePreSignedURL(Global.HiResAwsBucket, key, TimeSpan.FromDays(7)));
        await provider.GetRequiredService<IAmazonS3>().DeleteObjectAsync(Global.HiResAwsBucket, key);
    }
}
