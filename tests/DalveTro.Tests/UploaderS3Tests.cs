using System.Diagnostics;
using Amazon.S3;
using Amazon.S3.Model;
using DalveTro.Clients;
using DalveTro.Helpers;

namespace DalveTro.Tests;

/// <summary>
/// The upload check against the S3 stand-in: the names S3Helper lists under an event's folder
/// must match the names of the local photos (the uploader intersects the two), and a photo is
/// fetched back through a presigned URL.
/// </summary>
public class UploaderS3Tests
{
    /// <summary>An event folder like the one Process Photos leaves: Events/&lt;event&gt;/{HiRes,Thumbs,Preview}.</summary>
    private static (string eventFolder, string eventName) MakeEventFolder(int photos)
    {
        var eventName = $"B1Upload{Guid.NewGuid():N}"[..20];
        var eventFolder = Path.Combine(Directory.CreateTempSubdirectory("b1-s3-").FullName, "PhotoStorage", "Events", eventName);
        foreach (var sub in new[] { "HiRes", "Thumbs", "Preview" })
        {
            Directory.CreateDirectory(Path.Combine(eventFolder, sub));
            for (var i = 0; i < photos; i++)
            {
                // Processed photo names are long (at least 30 characters) and mixed case.
                var name = $"{eventName}_Player{i:D3}_Photo_{sub}.jpg";
                File.WriteAllBytes(Path.Combine(eventFolder, sub, name), [0xFF, 0xD8, (byte)i, 0xFF, 0xD9]);
            }
        }

        // A hidden file is no photo and is never uploaded.
        File.WriteAllText(Path.Combine(eventFolder, "HiRes", ".DS_Store"), "x");
        return (eventFolder, eventName);
    }

    [Fact]
    public async Task ListedNamesMatchTheLocalPhotosOfTheEvent()
    {
        var s3 = TestApp.Get<IAmazonS3>();
        var helper = TestApp.Get<S3Helper>();
        var (eventFolder, eventName) = MakeEventFolder(photos: 3);

        var hiRes = DirectoryHelper.GetNonHiddenPhotos(Path.Combine(eventFolder, "HiRes"));
        Assert.Equal(3, hiRes.Count);
        foreach (var photo in hiRes)
        {
            await s3.PutObjectAsync(new PutObjectRequest
            {
                BucketName = Global.HiResAwsBucket, Key = $"Events/{eventName}/HiRes/{photo.Name}", FilePath = photo.FullName,
                UseChunkEncoding = false, // s3rver keeps aws-chunked framing in the body
            });
        }

        // A neighbour whose name starts with the same text is a different folder.
        await s3.PutObjectAsync(new PutObjectRequest
        {
            BucketName = Global.HiResAwsBucket, Key = $"Events/{eventName}0/HiRes/{hiRes[0].Name}", ContentBody = "other event",
            UseChunkEncoding = false,
        });

        var local = hiRes.Select(f => S3Helper.GenerateUniqueFileName(f.FullName)).ToList();
        var listed = (await helper.GetUniqueFileNamesWithPrefixAsync(Global.HiResAwsBucket, $"Events/{eventName}")).ToList();

        Assert.Equal(local.OrderBy(n => n, StringComparer.Ordinal), listed.OrderBy(n => n, StringComparer.Ordinal));
        Assert.All(listed, n => Assert.StartsWith(eventName.ToLowerInvariant() + "#hires#", n));
        // The folder prefix with a trailing slash (as ExtractEventPath gives it) lists the same.
        Assert.Equal(listed.Count, (await helper.GetUniqueFileNamesWithPrefixAsync(Global.HiResAwsBucket, $"Events/{eventName}/")).Count());
        Assert.Empty(await helper.GetUniqueFileNamesWithPrefixAsync(Global.HiResAwsBucket, $"Events/{eventName}-missing"));
    }

    [Fact]
    public void LocalPathsAndKeysGiveTheSameName()
    {
        Assert.Equal("e1#hires#a_photo.jpg", S3Helper.GenerateUniqueFileName(@"C:\Photos\Events\E1\HiRes\A_Photo.JPG"));
        Assert.Equal("e1#hires#a_photo.jpg", S3Helper.GenerateUniqueFileName("/home/u/Photos/Events/E1/HiRes/A_Photo.JPG"));
        Assert.Equal("e1#hires#a_photo.jpg", S3Helper.GenerateUniqueFileName("Events/E1/HiRes/A_Photo.JPG"));
        Assert.Equal("main#e1#thumbs#b.jpg", S3Helper.GenerateUniqueFileName("/srv/Events/Main/E1/Thumbs/b.jpg"));
    }

    /// <summary>
    /// The uploader's own path: rclone copies the event's Thumbs and Preview to the low-res bucket
    /// through the "gfevents" remote that AwsBootstrapper defines, with the uploader's LowRes
    /// filters; then the listing gives two names per photo, all of them local names.
    /// </summary>
    [Fact]
    public async Task LowResUploadByRcloneIsCountedLikeTheUploaderDoes()
    {
        var helper = TestApp.Get<S3Helper>();
        var (eventFolder, eventName) = MakeEventFolder(photos: 4);

        var start = new ProcessStartInfo("rclone") { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var arg in new[]
                 {
                     "--config=", "copy", eventFolder,
                     "--filter", "- /Thumbs/.*", "--filter", "- /Preview/.*", "--filter", "+ /Thumbs/*", "--filter", "+ /Preview/*",
                     "--filter", "- /HiRes/**", "--filter", "- *",
                     $"gfevents:{Global.LowResAwsBucket}/Events/{eventName}/",
                     "--checkers=4", "--transfers=4", "--size-only", "--check-first", "--retries", "1",
                 })
            start.ArgumentList.Add(arg);
        AwsBootstrapper.ApplyEnvironmentVariables(start);

        using var rclone = Process.Start(start)!;
        var stderr = rclone.StandardError.ReadToEndAsync();
        await rclone.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        Assert.True(rclone.ExitCode == 0, $"rclone failed: {await stderr}");

        var local = DirectoryHelper.GetNonHiddenPhotos(Path.Combine(eventFolder, "Thumbs"))
            .Concat(DirectoryHelper.GetNonHiddenPhotos(Path.Combine(eventFolder, "Preview")))
            .Select(f => S3Helper.GenerateUniqueFileName(f.FullName)).ToList();
        var listed = await helper.GetUniqueFileNamesWithPrefixAsync(Global.LowResAwsBucket, $"Events/{eventName}/");

        var matched = local.Intersect(listed).Count();
        Assert.Equal(8, matched);
        Assert.Equal(4, matched / 2); // one low-res photo = a thumbnail and a preview
        Assert.Equal(8, listed.Count()); // HiRes was filtered out
    }

    [Fact]
    public async Task DownloadClientFetchesThePhotoOfAPresignedUrl()
    {
        var s3 = TestApp.Get<IAmazonS3>();
        var key = $"Events/B1Download/{Guid.NewGuid():N}/HiRes/photo.jpg";
        var bytes = Enumerable.Range(0, 50_000).Select(i => (byte)(i * 7)).ToArray();
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = Global.HiResAwsBucket, Key = key, InputStream = new MemoryStream(bytes),
            UseChunkEncoding = false, // s3rver would keep the aws-chunked framing in the object
        });

        var url = await s3.GetPreSignedURLAsync(new GetPreSignedUrlRequest
        {
            BucketName = Global.HiResAwsBucket, Key = key, Verb = HttpVerb.GET, Expires = DateTime.UtcNow.AddMinutes(10),
            Protocol = Global.S3ServiceUrl?.StartsWith("http:", StringComparison.OrdinalIgnoreCase) == true ? Protocol.HTTP : Protocol.HTTPS,
        });
        var download = TestApp.Get<DownloadClient>();

        Assert.Equal(bytes, await download.DownloadBytesFromSignedUrlAsync(url, TimeSpan.FromSeconds(10)));

        var file = Path.Combine(Directory.CreateTempSubdirectory("b1-dl-").FullName, "out", "photo.jpg");
        await download.DownloadFileAsync(url, file, TimeSpan.FromSeconds(10));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(file));

        // A URL the server refuses (here: the photo is gone) throws, and leaves the file as it was.
        await s3.DeleteObjectAsync(Global.HiResAwsBucket, key);
        var refused = await Assert.ThrowsAsync<HttpRequestException>(() => download.DownloadBytesFromSignedUrlAsync(url, TimeSpan.FromSeconds(10)));
        Assert.Equal(System.Net.HttpStatusCode.NotFound, refused.StatusCode);
        await Assert.ThrowsAsync<HttpRequestException>(() => download.DownloadFileAsync(url, file, TimeSpan.FromSeconds(10)));
        Assert.Equal(bytes, await File.ReadAllBytesAsync(file));
    }
}
