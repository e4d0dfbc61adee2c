/*
 * Checks how the printer job options resolver turns a package's stored settings for a queue into
 * key-value options. Paper size and type become PageSize and MediaType, followed by each included
 * option. An excluded option and the one named Unlisted are left out. Printer defaults or a queue
 * with no stored settings give no options, and an included option without a choice fails.
 */
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Platforms.MacOS.Printing;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>A package's stored driver settings for a queue become lp's -o options.</summary>
public class PrintingOptionsTests
{
    private readonly IPrinterJobOptionsResolver _resolver = TestApp.Get<IPrinterJobOptionsResolver>();

    /// <summary>
    /// The choice becomes EPIJ_Medi's choice code, so passing null gives the failing case.
    /// </summary>
    private static MacPrinterQueueSettings Settings(string? choice) => new()
    {
        UsePrinterDefaults = false,
        PaperSizeCode = "A5",
        PaperTypeCode = "Glossy",
        OtherOptions =
        {
            ["EPIJ_Medi"] = new MacPrinterOptionSelection { Include = true, ChoiceCode = choice },
            ["EPIJ_Bdls"] = new MacPrinterOptionSelection { Include = false, ChoiceCode = "1" },
            ["Unlisted"] = new MacPrinterOptionSelection { Include = true, ChoiceCode = "x" },
        }
    };

    [Fact]
    public void StoredSettingsBecomePageSizeMediaTypeAndIncludedEpsonOptions()
    {
        var package = Package("p");
        package.SetPrinterSettings(Queue, Settings("12"));

        Assert.True(_resolver.TryResolve(package, Queue, out var options));

        // The expected order is page size, then media type, then the included options.
        Assert.Equal(["PageSize=A5", "MediaType=Glossy", "EPIJ_Medi=12"], options.Select(o => $"{o.Key}={o.Value}"));
    }

    [Fact]
    public void PrinterDefaultsOrAnotherQueueGiveNoOptions()
    {
        var package = Package("p");
        package.SetPrinterSettings(Queue, new MacPrinterQueueSettings { UsePrinterDefaults = true, PaperSizeCode = "A5" });

        Assert.True(_resolver.TryResolve(package, Queue, out var defaults));
        Assert.Empty(defaults);
        // A queue the package has no settings for still resolves, with an empty list.
        Assert.True(_resolver.TryResolve(package, "OtherQueue", out var other));
        Assert.Empty(other);
    }

    [Fact]
    public void AnIncludedOptionWithoutAChoiceFails()
    {
        var package = Package("p");
        package.SetPrinterSettings(Queue, Settings(null));

        // On failure the out list is empty rather than partly filled.
        Assert.False(_resolver.TryResolve(package, Queue, out var options));
        Assert.Empty(options);
    }
}
