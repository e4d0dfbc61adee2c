using DalveTro.Models;
using DalveTro.Services.AutoPrint;
using DalveTro.ViewModels;
using static DalveTro.Tests.PrintingTestSupport;
using MatchType = DalveTro.ViewModels.MatchType;

namespace DalveTro.Tests;

/// <summary>GF auto print: the matching packages' images come from the hi-res bucket (S3 stand-in) and go through the rule's package.</summary>
public class PrintingGfOrderTests
{
    private readonly IAutoPrintOrderProcessor _processor = TestApp.Get<IAutoPrintOrderProcessor>();

    private static Order Order(params Package[] packages) => new() { OrderId = 7, InvoiceNumber = "AP-" + Guid.NewGuid().ToString("N")[..6], MainEventID = "501", Packages = [.. packages] };

    private static AutoPrintRuleSnapshot[] Rules(PrintPagePackageConfigViewModel package) =>
        [new() { Source = AutoPrintRuleSource.AlroVik, MatchType = MatchType.Contains, MatchText = "4x6", TargetPackage = package }];

    [Fact]
    public async Task MatchingPackageImagesAreDownloadedAndPrintedOncePerCopy()
    {
        // Shaped like the seed's order 50300102: the image path names the thumbnail, whose hi-res photo the stand-ins hold.
        const string stem = "DT_5032_0003";
        var destination = NewTempDir();
        var package = Package("Folder", OutputOption.Folder);
        package.DestinationPath = destination;
        var order = Order(
            new Package { Name = "4x6 Print", Quantity = 2, Images = [new Image { ImageName = stem + ".jpg", ImagePath = $"Events/T100/5030/5032/Thumbs/{stem}.jpg" }] },
            new Package { Name = "Digital Download", Quantity = 1, Images = [new Image { ImageName = "other.jpg", ImagePath = "autoprint-test/none.jpg" }] });
        var progress = new List<string>();

        var result = await _processor.ProcessAsync(new()
        {
            OrderToProcess = order, OrderKey = $"gf:501:{order.InvoiceNumber}", Rules = Rules(package),
            ReportProgressAsync = p => { progress.Add(p.Status); return Task.CompletedTask; }
        }, CancellationToken.None);

        Assert.True(result.Success && result.ShouldMarkProcessed && !result.ShouldRetry);
        Assert.Equal(("Printed", 2), (result.Status, result.PrintedCount));
        Assert.Equal(2, Directory.GetFiles(destination, stem + "*.jpg").Length);
        Assert.Equal(["Downloading", "Printing", "Printing", "Printed"], progress);
    }

    [Fact]
    public async Task MissingImageAsksForARetryAndUnmatchedOrdersAreSkipped()
    {
        var package = Package("Folder", OutputOption.Folder);
        package.DestinationPath = NewTempDir();
        var missing = Order(new Package { Name = "4x6", Quantity = 1, Images = [new Image { ImageName = "m.jpg", ImagePath = "autoprint-test/missing-" + Guid.NewGuid() }] });
        var unmatched = Order(new Package { Name = "Digital", Quantity = 1 });

        var failed = await _processor.ProcessAsync(new() { OrderToProcess = missing, OrderKey = "gf:501:x", Rules = Rules(package) }, CancellationToken.None);
        var skipped = await _processor.ProcessAsync(new() { OrderToProcess = unmatched, OrderKey = "gf:501:y", Rules = Rules(package) }, CancellationToken.None);

        Assert.Equal("Failed", failed.Status);
        Assert.True(failed.ShouldRetry && !failed.ShouldMarkProcessed);
        Assert.Equal("Skipped", skipped.Status);
        Assert.True(skipped.ShouldMarkProcessed && !skipped.ShouldRetry);
    }
}
