using System.Net;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using DalveTro.Clients;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Models.Templified;
using DalveTro.Services.AutoPrint;
using DalveTro.ViewModels;
using static DalveTro.Tests.PrintingTestSupport;
using MatchType = DalveTro.ViewModels.MatchType;

namespace DalveTro.Tests;

/// <summary>
/// The Auto Print page and its loop from the program's container, its rules set on its settings page: the GF orders of a
/// chosen main event and the Templified orders of a location, matched to a package rule and printed through the CUPS
/// "PDF" queue (GF orders marked fulfilled, Templified ones acknowledged), and a hot-folder rule's new files.
/// </summary>
[Collection("Preferences")]
public class PrintingAutoPrintTests
{
    private readonly AutoPrintViewModel _autoPrint = TestApp.Get<AutoPrintViewModel>();
    private readonly AutoPrintSettingsViewModel _rules = TestApp.Get<AutoPrintSettingsViewModel>();

    /// <summary>
    /// Runs a test on the page as it opens with no stored rules or state, polling every 0.3 s; afterwards auto print is off,
    /// the test's rules are deleted, the page is reset as at log-out, and its sources and settings are put back.
    /// </summary>
    private async Task Run(Func<Task> test)
    {
        using var scope = new SettingsScope().Set(s => s.AutoPrintPackageRulesJson, "").Set(s => s.AutoPrintHotFolderRulesJson, "")
            .Set(s => s.AutoPrintResumeStateJson, "").Set(s => s.AutoPrintResumePending, false);
        var vm = _autoPrint;
        var saved = (vm.PollInterval, vm.IsOrdersSourceEnabled, vm.IsTemplifiedEnabled, vm.UseTemplifiedLocation, vm.SelectedTemplifiedPrintLocation);
        vm.PollInterval = TimeSpan.FromMilliseconds(300);
        await vm.InitializeAsync(true);
        try
        {
            await test();
        }
        finally
        {
            vm.IsAutoPrintEnabled = false;
            await TestWait.Until(() => !vm.IsAutoPrintRunning);
            foreach (var rule in _rules.PackageRules.ToList()) await _rules.DeletePackageRuleCommand.ExecuteAsync(rule);
            foreach (var rule in _rules.HotFolderRules.ToList()) await _rules.DeleteHotFolderRuleCommand.ExecuteAsync(rule);
            vm.SelectedAppMainEvents.Clear();
            (vm.PollInterval, vm.IsOrdersSourceEnabled, vm.IsTemplifiedEnabled, vm.UseTemplifiedLocation, vm.SelectedTemplifiedPrintLocation) = saved;
            await vm.ResetAsync();
        }
    }

    /// <summary>A package rule added on the settings page: Glossy Finish (and Templified) package names containing the text print through the package.</summary>
    private async Task AddRule(string matchText, PrintPagePackageConfigViewModel package, bool templified = false)
    {
        await _rules.AddPackageRuleCommand.ExecuteAsync(null);
        var rule = _rules.PackageRules[^1];
        (rule.IsGlossyFinishSource, rule.IsTemplifiedSource, rule.MatchText, rule.SelectedPrintToPackage) = (true, templified, matchText, package);
    }

    private AutoPrintOrderStatusRow? Row(string key) => _autoPrint.AutoPrintOrderStatusRows.SingleOrDefault(r => r.OrderKey == key);

    /// <summary>Whether the order is kept as handled for good (in the stored state a resumed run starts from).</summary>
    private static bool Handled(string key) => TestApp.Get<ISettingsService>().AutoPrintResumeStateJson.Contains($"\"{key}\"");

    [AvaloniaFact]
    public Task GfOrderOfTheChosenMainEventPrintsItsMatchingPackagesAndIsMarkedFulfilled() => Run(async () =>
    {
        var gf = TestApp.Get<GFApiClient>();
        await gf.GetPartner("demo-key-0001");
        await _autoPrint.RefreshMainEventsCommand.ExecuteAsync(null);
        await AddRule("Print", Package("GF to PDF"));
        var earlier = PdfsFor("DT_5032_000").ToHashSet();
        string[] Printed(string photo) => PdfsFor(photo).Except(earlier).ToArray();
        try
        {
            _autoPrint.IsTemplifiedEnabled = false;
            _autoPrint.IsOrdersSourceEnabled = true;
            _autoPrint.SelectedAppMainEvents.Add(_autoPrint.AutoPrintMainEvents.Single(m => m.MainEventID == "503"));
            _autoPrint.IsAutoPrintEnabled = true;

            // Order 50300102: "Print 5x7" (two copies of photo 0003) and "Team Print" (photo 0004); 50300101 has only "Digital Pack".
            await TestWait.Until(() => Handled("gf:503:50300102") && Printed("DT_5032_000").Length == 3, 60);
            Assert.Equal((2, 1), (Printed("DT_5032_0003").Length, Printed("DT_5032_0004").Length));
            Assert.Equal(("Printed", "Skipped"), (Row("gf:503:50300102")!.Status, Row("gf:503:50300101")!.Status));
            Assert.Equal(["50300101"], (await gf.GetUnfulfilledOrders("503")).Select(o => o.InvoiceNumber));
        }
        finally
        {
            await gf.UpdateOrderFulfillmentStatus("503", "50300102", 0);
            foreach (var pdf in Printed("DT_5032_000")) File.Delete(pdf);
        }
    });

    [Fact]
    public async Task GfOrderWhosePictureIsMissingAsksForARetry()
    {
        var order = new Order { InvoiceNumber = "AP-missing", MainEventID = "501", Packages =
            [new Package { Name = "Print", Quantity = 1, Images = [new Models.Image { ImageName = "m.jpg", ImagePath = "autoprint-test/missing-" + Guid.NewGuid() }] }] };
        AutoPrintRuleSnapshot[] rules = [new() { Source = AutoPrintRuleSource.AlroVik, MatchType = MatchType.Contains, MatchText = "Print", TargetPackage = Package("p") }];

        var result = await TestApp.Get<IAutoPrintOrderProcessor>().ProcessAsync(new() { OrderToProcess = order, OrderKey = "gf:501:m", Rules = rules }, CancellationToken.None);

        Assert.True(result is { Status: "Failed", ShouldRetry: true, ShouldMarkProcessed: false }, result.FailureReason);
    }

    /// <summary>Adds an order (two copies) of the location to the stand-in; the picture comes from imageUrl, or the stand-in when null.</summary>
    private static async Task<string> AddOrder(string routingCode, string packageName, string? imageUrl = null)
    {
        var printId = "aptest" + Guid.NewGuid().ToString("N")[..8];
        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync(new Uri(new Uri(Global.TemplifiedApiUrl!.TrimEnd('/') + "/"), "_print-orders"), new
        {
            order = new { print_id = printId, order_number = printId[^4..], package_name = packageName, quantity = 2, file_name = printId + ".jpg",
                          image_url = imageUrl, customer_name = "Test Buyer", routing_code = routingCode },
            image_base64 = Convert.ToBase64String(File.ReadAllBytes(WriteJpeg(NewTempDir(), "p.jpg")))
        });
        response.EnsureSuccessStatusCode();
        return printId;
    }

    /// <summary>A picture server that answers only after a delay, so that an order stays "Downloading" long enough to be cancelled.</summary>
    private static (string Url, HttpListener Listener) SlowPicture(TimeSpan delay)
    {
        var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var number = ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{number}/");
        listener.Start();
        var bytes = File.ReadAllBytes(WriteJpeg(NewTempDir(), "slow.jpg"));
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    await Task.Delay(delay);
                    context.Response.ContentType = "image/jpeg";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                });
            }
        });
        return ($"http://127.0.0.1:{number}/slow.jpg", listener);
    }

    [AvaloniaFact]
    public Task TemplifiedOrderPrintsEachCopyOnceAndIsAcknowledgedWhileCancelledSkippedAndUndownloadableOnesStayOpen() => Run(async () =>
    {
        Assert.Contains(_autoPrint.TemplifiedPrintLocations, l => l.RoutingCode == "LOC-FRONT" && l.Name == "Front Desk");
        var tag = "AP" + Guid.NewGuid().ToString("N")[..6];
        await AddRule(tag, Package("Auto print to PDF"), templified: true); // both sources ticked: the card gives a rule for each
        var routingCode = "LOC-" + tag;
        var (slowUrl, listener) = SlowPicture(TimeSpan.FromSeconds(3));
        var printed = await AddOrder(routingCode, $"{tag} 4x6");
        var cancelled = await AddOrder(routingCode, $"{tag} 5x7", slowUrl);
        var missing = await AddOrder(routingCode, $"{tag} 8x10", new Uri(new Uri(Global.TemplifiedApiUrl!), "/templified/files/missing.jpg").ToString());
        var other = await AddOrder(routingCode, "Digital only");

        var window = new Window { Width = 1200, Height = 800, Content = new AutoPrintView { DataContext = _autoPrint } };
        window.Show();
        try
        {
            _autoPrint.IsOrdersSourceEnabled = false;
            _autoPrint.IsTemplifiedEnabled = true;
            _autoPrint.UseTemplifiedLocation = true;
            _autoPrint.SelectedTemplifiedPrintLocation = new TemplifiedPrintLocation { RoutingCode = routingCode, Name = "Test" };
            _autoPrint.IsAutoPrintEnabled = true;
            Assert.True(_autoPrint.IsAutoPrintRunning);

            await TestWait.Until(() => Row("tpl:" + cancelled)?.Status == "Downloading");
            _autoPrint.CancelOrderCommand.Execute(Row("tpl:" + cancelled));

            await WaitForPdf(printed);
            var missingFailed = false; // then it is queued again at the next poll
            await TestWait.Until(() => (missingFailed |= Row("tpl:" + missing)?.Status == "Failed") && Row("tpl:" + printed)?.Status == "Printed"
                                       && Row("tpl:" + cancelled)?.Status == AutoPrintOrderStatusRow.CancelledStatus && Row("tpl:" + other)?.Status == "Skipped");
            await Task.Delay(TimeSpan.FromSeconds(3.5)); // several more polls, and the slow picture has arrived

            Assert.Equal(2, PdfsFor(printed).Length);
            Assert.Empty(PdfsFor(cancelled));
            Assert.True(Row("tpl:" + cancelled)!.CanReplayOrder);
            var queue = window.GetVisualDescendants().OfType<DataGrid>().Single();
            Assert.Contains(queue.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == AutoPrintOrderStatusRow.CancelledStatus);
            // Printed: acknowledged, so the API no longer lists it; the others stay open, and the failed download is taken again.
            var open = (await TestApp.Get<TemplifiedApiClient>().GetPrintOrdersAsync(null, routingCode)).Select(o => o.PrintId);
            Assert.Equal(new[] { cancelled, missing, other }.Order(), open.Order());
            Assert.True(Handled("tpl:" + printed) && !Handled("tpl:" + missing));
        }
        finally
        {
            window.Close();
            listener.Stop();
            foreach (var pdf in PdfsFor(printed)) File.Delete(pdf);
        }
    });

    [AvaloniaFact]
    public Task HotFolderFileWrittenInPiecesGoesOutOnceAndEarlierOrOtherFilesAreLeftAlone() => Run(async () =>
    {
        var folder = NewTempDir();
        WriteJpeg(folder, "already-there.jpg");
        var package = Package("Hot folder copies", OutputOption.Folder);
        package.DestinationPath = NewTempDir();
        await _rules.AddHotFolderRuleCommand.ExecuteAsync(null);
        (_rules.HotFolderRules[0].HotFolderPath, _rules.HotFolderRules[0].SelectedPrintToPackage) = (folder, package);
        _autoPrint.IsOrdersSourceEnabled = _autoPrint.IsTemplifiedEnabled = false;
        _autoPrint.IsAutoPrintEnabled = true;

        var name = "hot-" + Guid.NewGuid().ToString("N")[..8] + ".jpg";
        var bytes = File.ReadAllBytes(WriteJpeg(NewTempDir(), "source.jpg"));
        await using (var stream = new FileStream(Path.Combine(folder, name), FileMode.CreateNew))
        {
            foreach (var chunk in bytes.Chunk(bytes.Length / 3 + 1))
            {
                await stream.WriteAsync(chunk);
                await stream.FlushAsync();
                await Task.Delay(150);
            }
        }
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a photo");

        await TestWait.Until(() => _autoPrint.AutoPrintOrderStatusRows.Any(r => r.Status == "Printed"));
        await Task.Delay(1500); // late events of the same file must not send it again

        Assert.Equal(name, Assert.Single(_autoPrint.AutoPrintOrderStatusRows).Order);
        Assert.Equal([name], Directory.GetFiles(package.DestinationPath).Select(Path.GetFileName));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(package.DestinationPath, name)));
    });
}
