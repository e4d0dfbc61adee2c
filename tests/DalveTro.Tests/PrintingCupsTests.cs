using DalveTro.Interfaces;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>The macOS print service on the CUPS stand-in: a print that cannot reach lp's queue reports failure (the print jobs' own tests take the rest).</summary>
public class PrintingCupsTests
{
    [Fact]
    public void MissingFileAndUnknownQueueFail()
    {
        var printService = TestApp.Get<IPhotoPrintService>();

        Assert.False(printService.Print("/nonexistent/photo.jpg", Queue));
        Assert.False(printService.Print(WriteJpeg(NewTempDir(), "x.jpg"), "NoSuchQueue"));
    }
}
