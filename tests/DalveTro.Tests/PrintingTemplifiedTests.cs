using System.Net.Http.Json;
using DalveTro.Clients;
using DalveTro.Models.Templified;
using DalveTro.Services.AutoPrint;
using DalveTro.ViewModels;
using static DalveTro.Tests.PrintingTestSupport;
using MatchType = DalveTro.ViewModels.MatchType;

namespace DalveTro.Tests;

/// <summary>Templified auto print against the stand-in (DALVETRO_TEMPLIFIED_API_URL): fetch, download, print through the package, acknowledge.</summary>
public class PrintingTemplifiedTests
{
    private readonly TemplifiedApiClient _client = TestApp.Get<TemplifiedApiClient>();
    private readonly ITemplifiedAutoPrintOrderProcessor _processor = TestApp.Get<ITemplifiedAutoPrintOrderProcessor>();

    /// <summary>Adds an order with its picture to the stand-in (its own route) and returns its print id.</summary>
    private static async Task<string> AddOrder(string packageName, string fileName, string? imageUrl = null, int quantity = 1)
    {
        var printId = "tp-test-" + Guid.NewGuid().ToString("N")[..8];
        var picture = File.ReadAllBytes(WriteJpeg(NewTempDir(), "p.jpg"));
        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync(new Uri(new Uri(Global.TemplifiedApiUrl!.TrimEnd('/') + "/"), "_print-orders"), new
        {
            order = new { print_id = printId, order_number = "T-" + printId[^4..], package_name = packageName, quantity, file_name = fileName,
                          image_url = imageUrl, customer_name = "Test Buyer", main_event_id = "777", routing_code = "LOC-TEST" },
            image_base64 = Convert.ToBase64String(picture)
        });
        response.EnsureSuccessStatusCode();
        return printId;
    }

    private async Task<TemplifiedAutoPrintOrderProcessResult> Process(string printId, PrintPagePackageConfigViewModel package)
    {
        var order = (await _client.GetPrintOrdersAsync("777", "LOC-TEST")).Single(o => o.PrintId == printId);
        var rules = new[] { new AutoPrintRuleSnapshot { Source = AutoPrintRuleSource.Templified, MatchType = MatchType.Contains, MatchText = "4x6", TargetPackage = package } };
        return await _processor.ProcessAsync(new() { OrderToProcess = order, OrderKey = "tpl:" + printId, Rules = rules }, CancellationToken.None);
    }

    [Fact]
    public async Task MatchingOrderIsDownloadedPrintedPerCopyAndAcknowledged()
    {
        var stem = "tpl-" + Guid.NewGuid().ToString("N")[..8];
        var printId = await AddOrder("Wallet 4x6", stem + ".jpg", quantity: 2);
        var destination = NewTempDir();
        var package = Package("Folder copies", OutputOption.Folder);
        package.DestinationPath = destination;

        var result = await Process(printId, package);

        Assert.True(result.Success && result.ShouldAckSuccess && result.ShouldMarkProcessed && !result.ShouldRetry, result.FailureReason);
        Assert.Equal("Printed", result.Status);
        Assert.Equal(2, Directory.GetFiles(destination).Count(f => Path.GetFileName(f).Contains(stem)));
        await _client.AcknowledgePrintOrderAsync(printId, TemplifiedAckStatus.Success);
        Assert.DoesNotContain(await _client.GetPrintOrdersAsync("777", null), o => o.PrintId == printId);
    }

    [Fact]
    public async Task OrderNoRuleMatchesIsSkippedWithoutAnAck()
    {
        var result = await Process(await AddOrder("Digital Only", "d.jpg"), Package("p"));

        Assert.Equal("Skipped", result.Status);
        Assert.True(result.ShouldMarkProcessed && !result.ShouldAckSuccess && !result.ShouldRetry);
    }

    [Fact]
    public async Task FailedDownloadAsksForARetry()
    {
        var missing = new Uri(new Uri(Global.TemplifiedApiUrl!), "/templified/files/missing.jpg").ToString();

        var result = await Process(await AddOrder("4x6", "m.jpg", imageUrl: missing), Package("p"));

        Assert.Equal("Failed", result.Status);
        Assert.True(result.ShouldRetry && !result.ShouldMarkProcessed && !result.ShouldAckSuccess);
    }

    [Fact]
    public async Task PrintLocationsComeFromTheApi()
    {
        Assert.Contains(await _client.GetPrintLocationsAsync(), l => l.RoutingCode == "LOC-FRONT" && l.Name == "Front Desk");
    }
}
