using Avalonia.Headless.XUnit;
using DalveTro.Models;
using DalveTro.Interfaces;
using DalveTro.Platforms.MacOS.Printing;
using DalveTro.Services;
using DalveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>Setting up the six print packages: Save stores them per slot, a CSV export imports again; the saved settings are restored afterwards.</summary>
[Collection("Preferences")]
public class PrintingPackagesTests : IDisposable
{
    private readonly ISettingsService _settings = TestApp.Get<ISettingsService>();
    private readonly string _savedSecond;

    public PrintingPackagesTests() => _savedSecond = _settings.OnSitePrintingSecondPackageSettingsJson;

    public void Dispose() => _settings.OnSitePrintingSecondPackageSettingsJson = _savedSecond;

    /// <summary>The packages page as the program opens it, freshly loaded from the stored settings.</summary>
    private static OnsitePrintingSettingsViewModel Packages() => ActivatorUtilities.CreateInstance<OnsitePrintingSettingsViewModel>(TestApp.Services);

    /// <summary>Runs a call that ends in a message box and answers the box.</summary>
    private static async Task AnsweringDialogs(Func<Task> call, int dialogs)
    {
        var running = call();
        for (var i = 0; i < dialogs; i++)
        {
            await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
            DialogHost.Instance.Close(true);
        }
        await running;
    }

    [AvaloniaFact]
    public async Task SavedPackageLoadsAgainWithItsPrinterOptionsAndCsvRoundTripsIt()
    {
        var packages = Packages();
        var second = packages.EditableSecondPackage;
        second.IsEnabled = true;
        second.PackageName = "Wallet " + Guid.NewGuid().ToString("N")[..4];
        second.SelectedPrinterName = Queue;
        second.SetPrinterSettings(Queue, new MacPrinterQueueSettings { UsePrinterDefaults = false, PaperSizeCode = "A5" });
        Assert.True(packages.IsDirty);

        await packages.SaveCommand.ExecuteAsync(null);

        var reloaded = Packages().SecondPackage;
        Assert.Equal((2, second.PackageName, Queue), (reloaded.PackageId, reloaded.PackageName, reloaded.SelectedPrinterName));
        Assert.Equal("A5", reloaded.GetPrinterSettings(Queue)?.PaperSizeCode);

        var csv = Path.Combine(NewTempDir(), "packages.csv");
        await AnsweringDialogs(() => packages.Export(csv), 1);
        _settings.OnSitePrintingSecondPackageSettingsJson = string.Empty;
        var imported = Packages();
        await AnsweringDialogs(() => imported.Import(csv), 2);

        Assert.Equal(second.PackageName, imported.SecondPackage.PackageName);
        Assert.Equal("A5", imported.EditableSecondPackage.GetPrinterSettings(Queue)?.PaperSizeCode);
    }
}
