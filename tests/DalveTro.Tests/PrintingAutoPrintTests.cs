using System.Net;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Interfaces;
using DalveTro.Platforms.MacOS;
using DalveTro.Platforms.MacOS.Printing;
using DalveTro.Services;
using DalveTro.Services.AutoPrint;
using DalveTro.Models.Templified;
using DalveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>
/// The Auto Print page and its loop, from the program's container: Templified orders of a location (stand-in)
/// matched to a package rule, printed once through the CUPS "PDF" queue and acknowledged; a cancelled
/// order is not printed and can be redone.
/// </summary>
[Collection("Preferences")]
public class PrintingAutoPrintTests
{
    /// <summary>Adds an order of the location to the stand-in; the picture comes from imageUrl, or the stand-in when null.</summary>
    private static async Task<string> AddOrder(string routingCode, string packageName, string? imageUrl = null)
    {
        var printId = "aptest" + Guid.NewGuid().ToString("N")[..8];
        using var http = new HttpClient();
        var response = await http.PostAsJsonAsync(new Uri(new Uri(Global.TemplifiedApiUrl!.TrimEnd('/') + "/"), "_print-orders"), new
        {
            order = new { print_id = printId, order_number = printId[^4..], package_name = packageName, quantity = 1, file_name = printId + ".jpg",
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
    public async Task MatchingOrderPrintsOnceAndACancelledOneDoesNot()
    {
        var autoPrint = TestApp.Get<AutoPrintViewModel>();
        var rules = TestApp.Get<AutoPrintSettingsViewModel>();
        var templified = TestApp.Get<TemplifiedApiClient>();
        rules.Initialize();
        foreach (var old in rules.PackageRules.ToList()) await rules.DeletePackageRuleCommand.ExecuteAsync(old);
        await rules.AddPackageRuleCommand.ExecuteAsync(null);
        var rule = rules.PackageRules.Single();
        var tag = "AP" + Guid.NewGuid().ToString("N")[..6];
        rule.IsGlossyFinishSource = false;
        rule.IsTemplifiedSource = true;
        rule.MatchText = tag;
        rule.SelectedPrintToPackage = Package("Auto print to PDF");

        var routingCode = "LOC-" + tag;
        var (slowUrl, listener) = SlowPicture(TimeSpan.FromSeconds(3));
        var printed = await AddOrder(routingCode, $"{tag} 4x6");
        var cancelled = await AddOrder(routingCode, $"{tag} 5x7", slowUrl);
        var other = await AddOrder(routingCode, "Digital only");

        var window = new Window { Width = 1200, Height = 800, Content = new AutoPrintView { DataContext = autoPrint } };
        window.Show();
        try
        {
            autoPrint.PollInterval = TimeSpan.FromMilliseconds(300);
            autoPrint.IsOrdersSourceEnabled = false;
            autoPrint.IsTemplifiedEnabled = true;
            autoPrint.UseTemplifiedLocation = true;
            autoPrint.SelectedTemplifiedPrintLocation = new TemplifiedPrintLocation { RoutingCode = routingCode, Name = "Test" };
            autoPrint.IsAutoPrintEnabled = true;
            Assert.True(autoPrint.IsAutoPrintRunning);

            AutoPrintOrderStatusRow Row(string printId) => autoPrint.AutoPrintOrderStatusRows.Single(r => r.OrderKey == "tpl:" + printId);
            await TestWait.Until(() => autoPrint.AutoPrintOrderStatusRows.Any(r => r.OrderKey == "tpl:" + cancelled && r.Status == "Downloading"));
            autoPrint.CancelOrderCommand.Execute(Row(cancelled));

            await WaitForPdf(printed);
            await TestWait.Until(() => Row(printed).Status == "Printed" && Row(cancelled).Status == AutoPrintOrderStatusRow.CancelledStatus
                                       && Row(other).Status == "Skipped");
            await Task.Delay(TimeSpan.FromSeconds(3.5)); // several more polls, and the slow picture has arrived

            Assert.Single(PdfsFor(printed));
            Assert.Empty(PdfsFor(cancelled));
            Assert.True(Row(cancelled).CanReplayOrder);
            var queue = window.GetVisualDescendants().OfType<DataGrid>().Single();
            Assert.Contains(queue.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == AutoPrintOrderStatusRow.CancelledStatus);
            // Printed: acknowledged, so the API no longer lists it; the cancelled and skipped ones stay open.
            var open = (await templified.GetPrintOrdersAsync(null, routingCode)).Select(o => o.PrintId).ToList();
            Assert.Equal(new[] { cancelled, other }.Order(), open.Order());
        }
        finally
        {
            autoPrint.IsAutoPrintEnabled = false;
            await TestWait.Until(() => !autoPrint.IsAutoPrintRunning);
            window.Close();
            listener.Stop();
            foreach (var pdf in PdfsFor(printed)) File.Delete(pdf);
            await rules.DeletePackageRuleCommand.ExecuteAsync(rule);
        }
    }
}
