using Amazon.S3;
using Amazon.S3.Model;
using DalveTro.Clients;
using Microsoft.Extensions.DependencyInjection;

namespace DalveTro.Tests;

/// <summary>Get Orders against the stand-ins: orders of main event 503 ("5030") and their photos in the S3 stand-in.</summary>
public class PhotosOrderTests
{
    private const string MainEventId = "503";

    private static async Task<GFApiClient> SignedInClient()
    {
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var client = new GFApiClient(http);
        await client.GetPartner("demo-key-0001");
        return client;
    }

    [Fact]
    public async Task UnfulfilledOrdersAreFetchedAndAMarkedOneDropsOut()
    {
        var client = await SignedInClient();

        var orders = await client.GetUnfulfilledOrders(MainEventId);
        Assert.Contains(orders, o => o.InvoiceNumber == "503000101" && o.Packages![0].Images!.Count == 2);
        Assert.DoesNotContain(orders, o => o.InvoiceNumber == "503000103");

        try
        {
            await client.UpdateOrderFulfillmentStatus(MainEventId, "503000101", 1);

            Assert.DoesNotContain(await client.GetUnfulfilledOrders(MainEventId), o => o.InvoiceNumber == "503000101");
            Assert.Equal(1, (await client.GetOrder(MainEventId, "503000101")).Fulfillment);
        }
        finally
        {
            await client.UpdateOrderFulfillmentStatus(MainEventId, "503000101", 0);
        }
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
        var services = new ServiceCollection();
        AwsBootstrapper.RegisterAwsClients(services);
        var provider = services.BuildServiceProvider();
        var s3 = provider.GetRequiredService<IAmazonS3>();
        var order = await (await SignedInClient()).GetOrder(MainEventId, "503000101");
        var key = order.Packages![0].Images![0].ImagePath!.Replace("Thumbs", "HiRes"); // Events/T100/5030/5031/HiRes/DT_5031_0001.jpg
        var folder = key[..key.LastIndexOf('/')];
        var content = Guid.NewGuid().ToByteArray();
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = Global.HiResAwsBucket, Key = key, InputStream = new MemoryStream(content), UseChunkEncoding = false });
        // Near misses: another photo number, and the same name one folder deeper.
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = Global.HiResAwsBucket, Key = folder + "/DT_5031_00019.jpg", ContentBody = "x" });
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = Global.HiResAwsBucket, Key = folder + "/old/DT_5031_0001.jpg", ContentBody = "x" });
        var helper = provider.GetRequiredService<S3Helper>();

        var found = await helper.SearchS3Bucket(Global.HiResAwsBucket, folder, "*_5031_0001.jpg");
        var dest = Path.Combine(Directory.CreateTempSubdirectory().FullName, Path.GetFileName(found.Single()));
        await helper.DownloadAsync(dest, Global.HiResAwsBucket, found.Single());

        Assert.Equal(key, found.Single());
        Assert.Equal(content, await File.ReadAllBytesAsync(dest));
    }
}
