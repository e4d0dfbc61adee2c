using DalveTro.Interfaces;
using DalveTro.Platforms.MacOS;
using DalveTro.Platforms.MacOS.Printing;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>The macOS print path on the CUPS stand-in: lp/lpstat/lpoptions and libcups against the cups-pdf queue "PDF".</summary>
public class PrintingCupsTests
{
    private readonly IPhotoPrintService _printService = TestApp.Get<IPhotoPrintService>();

    [Fact]
    public async Task PrinterListHasTheDefaultPlaceholderAndThePdfQueueAsDefault()
    {
        var printers = await _printService.GetAvailablePrintersAsync();

        Assert.Null(printers[0].Name);
        Assert.Contains(printers, p => p.Name == Queue && p.IsDefault);
    }

    [Fact]
    public async Task PhotoPrintedWithThePackagesPageSizeLandsAsAnA5Pdf()
    {
        var stem = "a5-" + Guid.NewGuid().ToString("N")[..8];
        var photo = WriteJpeg(NewTempDir(), stem + ".jpg");
        var package = Package("A5 prints", pageSize: "A5");
        Assert.True(TestApp.Get<IPrinterJobOptionsResolver>().TryResolve(package, Queue, out var options));

        Assert.True(_printService.Print(photo, Queue, options));

        var pdf = await WaitForPdf(stem);
        var (width, height) = MediaBox(pdf);
        File.Delete(pdf);
        Assert.InRange(width, 418, 422);   // A5: 420 x 595 pt
        Assert.InRange(height, 593, 597);
    }

    [Fact]
    public async Task ComposedPngBytesPrintToTheDefaultQueue()
    {
        var stem = "bytes-" + Guid.NewGuid().ToString("N")[..8];
        using var bitmap = new SkiaSharp.SKBitmap(300, 200);
        using var png = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);

        Assert.True(_printService.Print(png.ToArray(), "image/png", stem));

        File.Delete(await WaitForPdf(stem));
    }

    [Fact]
    public void MissingFileAndUnknownQueueFail()
    {
        Assert.False(_printService.Print("/nonexistent/photo.jpg", Queue));
        Assert.False(_printService.Print(WriteJpeg(NewTempDir(), "x.jpg"), "NoSuchQueue"));
    }

    [Fact]
    public async Task PpdOfTheQueueListsItsPageSizesAndTheCurrentChoice()
    {
        var (document, current) = await TestApp.Get<MacPrinterPpdService>().LoadAsync(Queue);

        var pageSizes = document.GetOption("PageSize")!.Choices.Select(c => c.Code).ToList();
        Assert.Contains("A5", pageSizes);
        Assert.Contains("A4", pageSizes);
        Assert.Null(document.GetOption("PageRegion"));
        Assert.Null(document.GetOption("MediaType")); // cups-pdf has no paper types
        Assert.True(current.ContainsKey("PageSize"));
    }

    [Fact]
    public async Task PpdOfAnUnknownQueueIsNotFound()
    {
        long modTime = 0;
        Assert.Null(CupsPpd3Helper.GetPpdPathThreadSafe("NoSuchQueue", ref modTime));
        await Assert.ThrowsAsync<FileNotFoundException>(() => TestApp.Get<MacPrinterPpdService>().LoadAsync("NoSuchQueue"));
    }
}
