using Amazon.S3;

namespace DalveTro.Tests;

/// <summary>The settings page's log report lands in the S3 stand-in.</summary>
public class S3ReportTests
{
    [Fact]
    public async Task LogFileIsUploadedToTheLogBucket()
    {
        var log = Path.Combine(Directory.CreateTempSubdirectory().FullName, $"log-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(log, "report line");

        await TestApp.Get<S3Helper>().UploadLogFileToS3(log);

        var listing = await TestApp.Get<IAmazonS3>().ListObjectsV2Async(new() { BucketName = Global.LogAwsBucket, Prefix = "AppLogs/" });
        Assert.Contains(listing.S3Objects, o => o.Key.EndsWith("/" + Path.GetFileName(log)));
    }
}
