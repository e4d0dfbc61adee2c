using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Services;
using DalveTro.Services.AutoPrint;
using Microsoft.Extensions.DependencyInjection;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>Hot-folder auto print: a new file in the watched folder prints once through the rule's package (to the PDF queue).</summary>
public class PrintingHotFolderTests
{
    /// <summary>Counts the print calls that reach the real macOS print service.</summary>
    private sealed class CountingPrintService(IPhotoPrintService inner) : IPhotoPrintService
    {
        public int FilePrints;
        public Task<IReadOnlyList<PrinterInfo>> GetAvailablePrintersAsync(CancellationToken cancellationToken = default) => inner.GetAvailablePrintersAsync(cancellationToken);
        public bool Print(string photoFilePath, string? printerName = null, IReadOnlyList<KeyValuePair<string, string>>? jobOptions = null)
        {
            Interlocked.Increment(ref FilePrints);
            return inner.Print(photoFilePath, printerName, jobOptions);
        }
        public bool Print(byte[] imageBytes, string mimeType, string? documentName = null, string? printerName = null, IReadOnlyList<KeyValuePair<string, string>>? jobOptions = null) =>
            throw new InvalidOperationException("a plain package prints the file itself");
    }

    [Fact]
    public async Task NewFileWrittenInPiecesPrintsOnceAndEarlierFilesAreLeftAlone()
    {
        var printService = new CountingPrintService(TestApp.Get<IPhotoPrintService>());
        var processor = ActivatorUtilities.CreateInstance<HotFolderAutoPrintFileProcessor>(TestApp.Services, printService);
        var folder = NewTempDir();
        WriteJpeg(folder, "already-there.jpg");
        var results = new List<HotFolderAutoPrintFileProcessResult>();
        using var watcher = ActivatorUtilities.CreateInstance<HotFolderWatcherService>(TestApp.Services, processor);
        watcher.FileProcessed += (_, result) => { lock (results) results.Add(result); };
        watcher.Start(folder, Package("Hot folder", pageSize: "A5"));

        var stem = "hot-" + Guid.NewGuid().ToString("N")[..8];
        var bytes = File.ReadAllBytes(WriteJpeg(NewTempDir(), "source.jpg"));
        await using (var stream = new FileStream(Path.Combine(folder, stem + ".jpg"), FileMode.CreateNew))
        {
            foreach (var chunk in bytes.Chunk(bytes.Length / 3 + 1))
            {
                await stream.WriteAsync(chunk);
                await stream.FlushAsync();
                await Task.Delay(150);
            }
        }
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a photo");

        var pdf = await WaitForPdf(stem);
        await Task.Delay(1500); // late events of the same file must not print it again
        File.Delete(pdf);

        Assert.Equal(1, printService.FilePrints);
        var result = Assert.Single(results);
        Assert.True(result.Success);
        Assert.Equal("Printed", result.Status);
        Assert.EndsWith(stem + ".jpg", result.FilePath);
    }

    [Fact]
    public async Task OtherFilesAndDisabledPackagesAreSkipped()
    {
        var processor = TestApp.Get<IHotFolderAutoPrintFileProcessor>();
        var folder = NewTempDir();
        var text = Path.Combine(folder, "notes.txt");
        File.WriteAllText(text, "x");
        var disabled = Package("off");
        disabled.IsEnabled = false;

        var notPhoto = await processor.ProcessAsync(new() { FilePath = text, TargetPackage = Package("on") }, CancellationToken.None);
        var off = await processor.ProcessAsync(new() { FilePath = WriteJpeg(folder, "p.jpg"), TargetPackage = disabled }, CancellationToken.None);

        Assert.Equal(("Skipped", false), (notPhoto.Status, notPhoto.Success));
        Assert.Equal(("Skipped", false), (off.Status, off.Success));
    }
}
