using Amazon.S3;
using Amazon.S3.Model;
using DalveTro.Clients;

namespace DalveTro.Tests;

/// <summary>Get Orders against the stand-ins: orders of main event 503 ("5030") and their photos in the S3 stand-in.
/// Fetching the unfulfilled orders and marking them fulfilled runs through the page in PhotosPagesTests.</summary>
[Collection("Preferences")] // signs the program's GF client in
public class PhotosOrderTests
{
    private const string MainEventId = "503";

    private static async Task<GFApiClient> SignedInClient()
    {
        var client = TestApp.Get<GFApiClient>();
        await client.GetPartner("demo-key-0001");
        return client;
    }

    [Fact]
    public async Task UnknownInvoiceThrowsOrderNotFound()
    {
        var client = await SignedInClient();

        var ex = await Assert.ThrowsAnyAsync<HttpRequestException>(() => client.GetOrder(MainEventId, "503099999"));

        Assert.Equal("Order not found", ex.Message);
    }

    [Fact]
    public async Task OrderPhotoIsFoundByWildcardAndDownloadedFromTheHiResBucket()
    {
        var s3 = TestApp.Get<IAmazonS3>();
        var order = await (await SignedInClient()).GetOrder(MainEventId, "50300101");
        var key = order.Packages![0].Images![0].ImagePath!.Replace("Thumbs", "HiRes"); // Events/T100/5030/5031/HiRes/DT_5031_0001.jpg
        var folder = key[..key.LastIndexOf('/')];
        var content = Guid.NewGuid().ToByteArray();
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = Global.HiResAwsBucket, Key = key, InputStream = new MemoryStream(content), UseChunkEncoding = false });
        // Near misses: another photo number, and the same name one folder deeper.
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = Global.HiResAwsBucket, Key = folder + "/DT_5031_00019.jpg", ContentBody = "x" });
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = Global.HiResAwsBucket, Key = folder + "/old/DT_5031_0001.jpg", ContentBody = "x" });
        var helper = TestApp.Get<S3Helper>();

        var found = await helper.SearchS3Bucket(Global.HiResAwsBucket, folder, "*_5031_0001.jpg");
        var dest = Path.Combine(Directory.CreateTempSubdirectory().FullName, Path.GetFileName(found.Single()));
        await helper.DownloadAsync(dest, Global.HiResAwsBucket, found.Single());

        Assert.Equal(key, found.Single());
        Assert.Equal(content, await File.ReadAllBytesAsync(dest));
    }
}
