using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using DalveTro.Models;
using DalveTro.Services;
using DalveTro.ViewModels;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>The on-site print station from the program's container: driver options picked in the printer settings modal,
/// and a photo picked in the page's view, put in the package of key 1 and printed to the CUPS "PDF" queue.</summary>
[Collection("Preferences")]
public class PrintingStationTests
{
    [AvaloniaFact]
    public async Task PrinterSettingsModalStoresThePickedPageSizeForTheQueue()
    {
        var settings = TestApp.Get<OnsitePrintingSettingsViewModel>();
        var package = settings.EditableFirstPackage;
        try
        {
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
        finally
        {
            settings.CancelCommand.Execute(null); // the edits are not saved
        }
    }

    [AvaloniaFact]
    public async Task PhotoPickedInTheViewPrintsThroughThePackageOfKey1WithAStrip()
    {
        var station = TestApp.Get<OnSitePrintingViewModel>();
        var config = TestApp.Get<OnsitePrintingSettingsViewModel>().FirstPackage;
        var saved = config.Clone();
        var package = Package("A5 with strip", pageSize: "A5");
        package.AddAditionalStrip = true;
        package.SelectedFileNameOption = EnumHelper.GetFileNameOptionValuesWithDescriptions().First(x => x.Value == FileNameOption.AddFileName);
        config.UpdateFrom(package);
        station.RefreshPackagesFromSettings();
        var stem = "station-" + Guid.NewGuid().ToString("N")[..8];
        var folder = NewTempDir();
        WriteJpeg(folder, stem + ".jpg");

        var view = new OnsitePrintingView { DataContext = station };
        var window = new Window { Content = view, Width = 1400, Height = 900 };
        window.Show();
        try
        {
            station.RootFolder = folder;
            await station.LoadFolderTreeData();
            var tree = view.FindControl<TreeView>("FolderTree")!;
            tree.SelectedItem = station.FolderCollection[0];
            await TestWait.Until(() => station.FilteredPhotos.Count == 1 && !station.IsGeneratingThumbnail);

            view.Focus();
            window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
            Dispatcher.UIThread.RunJobs();
            Assert.Single(station.SelectedPhotoCollection);
            window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.None);
            Assert.Equal(1, station.TotalPrintPackages);

            view.FindControl<Button>("buttonPrint")!.Command!.Execute(null);
            var pdf = await WaitForPdf(stem);
            var (width, height) = MediaBox(pdf);
            File.Delete(pdf);
            Assert.InRange(width, 418, 422); // A5: 420 x 595 pt
            Assert.InRange(height, 593, 597);
            await TestWait.Until(() => station.PrintJobs.Count == 0 && !station.IsPrinting);
        }
        finally
        {
            window.Close();
            config.UpdateFrom(saved);
            station.RefreshPackagesFromSettings();
        }
    }
}
