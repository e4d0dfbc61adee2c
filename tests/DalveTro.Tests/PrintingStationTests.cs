using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DalveTro.ImageProcessing;
using DalveTro.Models;
using DalveTro.Platforms.MacOS;
using DalveTro.Platforms.MacOS.Printing;
using DalveTro.Services;
using DalveTro.ViewModels;
using Microsoft.Extensions.Logging.Abstractions;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>The on-site print station: driver options picked in the printer settings modal, and a queued photo printed through its package.</summary>
[Collection("Preferences")]
public class PrintingStationTests
{
    private static OnsitePrintingSettingsViewModel Settings() => new(new SettingsService(), new MessageBoxService(),
        new MacPhotoPrintService(NullLogger<MacPhotoPrintService>.Instance), new MacPrinterPpdService());

    [AvaloniaFact]
    public async Task PrinterSettingsModalStoresThePickedPageSizeForTheQueue()
    {
        ViewLocator.Register<PrinterSettingsModalViewModel, PrinterSettingsModalView>();
        var settings = Settings();
        var package = settings.EditableFirstPackage;
        package.SelectedPrinterName = Queue;

        var open = settings.OpenPrinterSettingsCommand.ExecuteAsync(package);
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
        var layer = (Border)DialogHost.Instance.Children[^1];
        var modal = Assert.IsType<PrinterSettingsModalViewModel>(((Control)((Border)layer.Child!).Child!).DataContext);
        Assert.IsType<PrinterSettingsModalView>(((Border)layer.Child!).Child);
        modal.UsePrinterDefaults = false;
        modal.SelectedPaperSize = modal.PaperSizes.Single(c => c.Code == "A5");
        Assert.Equal("lp -d 'PDF' -o 'PageSize=A5' <FILE>", modal.PreviewCommand);
        modal.ApplyCommand.Execute(null);
        await open;

        Assert.Equal("A5", package.GetPrinterSettings(Queue)?.PaperSizeCode);
        Assert.True(settings.IsDirty);
    }

    [AvaloniaFact]
    public async Task QueuedPhotoPrintsThroughItsPackageWithAStrip()
    {
        var settings = Settings();
        var config = settings.FirstPackage;
        config.IsEnabled = true;
        config.PackageName = "A5 with strip";
        config.SelectedOutputOption = EnumHelper.GetOutputOptionValuesWithDescriptions().First(x => x.Value == OutputOption.DefaultPrinter);
        config.SelectedPrinterName = Queue;
        config.AddAditionalStrip = true;
        config.SelectedFileNameOption = EnumHelper.GetFileNameOptionValuesWithDescriptions().First(x => x.Value == FileNameOption.AddFileName);
        config.SetPrinterSettings(Queue, new MacPrinterQueueSettings { UsePrinterDefaults = false, PaperSizeCode = "A5" });
        var station = new OnSitePrintingViewModel(new SettingsService(), NullLogger<OnSitePrintingViewModel>.Instance, new MessageBoxService(),
            null!, null!, new MacPhotoPrintService(NullLogger<MacPhotoPrintService>.Instance),
            new MacPrinterJobOptionsResolver(NullLogger<MacPrinterJobOptionsResolver>.Instance), new SkiaSharpConverter(), settings);
        station.RefreshPackagesFromSettings();
        var stem = "station-" + Guid.NewGuid().ToString("N")[..8];
        var photo = WriteJpeg(NewTempDir(), stem + ".jpg");
        station.SelectedPhotoCollection.Add(new PrintPhoto { PhotoPath = photo, PhotoName = stem + ".jpg" });

        station.FirstPackage.AddToPrintJobCommand.Execute(null);
        Assert.Equal(1, station.TotalPrintPackages);
        await station.PrintCommand.ExecuteAsync(null);

        Assert.Empty(station.PrintJobs);
        var pdf = await WaitForPdf(stem);
        var (width, height) = MediaBox(pdf);
        File.Delete(pdf);
        Assert.InRange(width, 418, 422);
        Assert.InRange(height, 593, 597);
    }
}
