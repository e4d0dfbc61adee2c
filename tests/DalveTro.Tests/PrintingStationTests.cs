/*
 * Drives the on-site printing page and its settings through the program's own view models and
 * views on the headless platform. Prints go to the CUPS queue named by Queue, and the PDF that
 * lands in the cups-pdf output folder is read back. Tests in the Preferences collection share the
 * program's settings, so edits to the first package are undone in finally blocks. This is done
 * either with Cancel or by restoring a clone with UpdateFrom and RefreshPackagesFromSettings.
 * ShowFolder and Click hold the shared steps of loading a one-photo folder and pressing a control
 * at its centre.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DalveTro.Models;
using DalveTro.Services;
using DalveTro.ViewModels;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>The on-site print station from the program's container: a printer of the CUPS list and its driver options picked in the printer settings modal,
/// and a photo picked in the page's view, put in the package of key 1 and printed to the CUPS "PDF" queue.</summary>
[Collection("Preferences")]
public class PrintingStationTests
{
    [AvaloniaFact]
    public async Task PrinterPickedFromTheListStoresThePageSizePickedInItsModalAndAnUnknownQueueTellsSo()
    {
        var settings = TestApp.Get<OnsitePrintingSettingsViewModel>();
        var package = settings.EditableFirstPackage;
        try
        {
            package.SelectedPrinterName = "NoSuchQueue"; // a printer removed since the package was saved
            Assert.Contains("Could not load printer settings for 'NoSuchQueue'",
                await TestWait.AnsweringTheDialog(settings.OpenPrinterSettingsCommand.ExecuteAsync(package)));
            await settings.RefreshPrintersCommand.ExecuteAsync(null);
            package.SelectedPrinter = package.AvailablePrinters.Single(p => p.Name == Queue && p.IsDefault);

            // The command is not awaited yet because it stays pending while its modal is open.
            // Awaiting it here would block before the modal could be answered.
            var open = settings.OpenPrinterSettingsCommand.ExecuteAsync(package);
            await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
            // The newest dialog layer is the last child. The modal's view sits two Borders deep in
            // it, and its DataContext is the modal's view model.
            var layer = (Border)DialogHost.Instance.Children[^1];
            var modal = Assert.IsType<PrinterSettingsModalViewModel>(((Control)((Border)layer.Child!).Child!).DataContext);
            Assert.IsType<PrinterSettingsModalView>(((Border)layer.Child!).Child);
            modal.UsePrinterDefaults = false;
            modal.SelectedPaperSize = modal.PaperSizes.Single(c => c.Code == "A5");
            Assert.Equal("lp -d 'PDF' -o 'PageSize=A5' <FILE>", modal.PreviewCommand);
            modal.ApplyCommand.Execute(null);
            await open;

            // Apply closes the modal and completes the command. The paper size is then stored
            // under the queue name in the package, and the settings page counts as dirty.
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
        // This package asks for A5 paper on the queue, an added strip and the file name on the
        // print. Copying it into the first package and refreshing makes the page use it for key 1.
        var package = Package("A5 with strip", pageSize: "A5");
        package.AddAditionalStrip = true;
        package.SelectedFileNameOption = EnumHelper.GetFileNameOptionValuesWithDescriptions().First(x => x.Value == FileNameOption.AddFileName);
        config.UpdateFrom(package);
        station.RefreshPackagesFromSettings();
        // A short random stem names the photo, and through the job title also the PDF. WaitForPdf
        // can then pick this run's file among others in the shared output folder.
        var stem = "station-" + Guid.NewGuid().ToString("N")[..8];
        var folder = NewTempDir();
        WriteJpeg(folder, stem + ".jpg");

        var (view, window) = await ShowFolder(station, folder);
        try
        {
            view.Focus();
            // Ctrl+A selects the single photo, and RunJobs lets that selection reach the view
            // model before it is checked. The digit key 1 then adds it to the package of key 1.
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
            // Waiting until the job list is empty keeps the finally block from restoring the
            // package while the page is still printing.
            await TestWait.Until(() => station.PrintJobs.Count == 0 && !station.IsPrinting);
        }
        finally
        {
            window.Close();
            config.UpdateFrom(saved);
            station.RefreshPackagesFromSettings();
        }
    }

    [AvaloniaFact]
    public async Task CodeBuiltCellsResizeTakeADigitQuantityAndDeleteTheRow()
    {
        var station = TestApp.Get<OnSitePrintingViewModel>();
        var config = TestApp.Get<OnsitePrintingSettingsViewModel>().FirstPackage;
        var saved = config.Clone();
        config.UpdateFrom(Package("4x6"));
        station.RefreshPackagesFromSettings();
        var folder = NewTempDir();
        WriteJpeg(folder, "cell.jpg");
        var (view, window) = await ShowFolder(station, folder);
        try
        {
            var cell = (Grid)view.FindControl<ListBox>("photoListBox")!.ContainerFromIndex(0)!.GetVisualDescendants().OfType<Border>().Single(b => b.Name == "PhotoBorder").Parent!;
            view.GetVisualDescendants().OfType<RadioButton>().Single(r => (string?)r.Tag == "90").IsChecked = true;
            Assert.Equal(90, cell.Width);

            view.Focus();
            window.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
            window.KeyPressQwerty(PhysicalKey.Digit1, RawInputModifiers.None);
            // The quantity box exists only once a package row has been added. The test waits for
            // it to be arranged so the click lands on real bounds.
            await TestWait.Until(() => view.GetVisualDescendants().OfType<NumericUpDown>().Any(b => b.IsArrangeValid));
            var quantity = view.GetVisualDescendants().OfType<NumericUpDown>().Single();
            Click(window, quantity);
            foreach (var key in new[] { "x", "3" }) window.KeyTextInput(key);
            Assert.Equal("3", quantity.Text); // the old "1" was selected and replaced; the letter was refused
            // The total of print packages follows the quantity in the row, so typing 3 gives 3.
            Assert.Equal(3, station.TotalPrintPackages);

            Click(window, view.GetVisualDescendants().OfType<Button>().Single(b => b.Classes.Contains("Danger")));
            Assert.Empty(station.PrintJobs);
        }
        finally
        {
            window.Close();
            config.UpdateFrom(saved);
            station.RefreshPackagesFromSettings();
        }
    }

    /// <summary>The page in a window, showing the photos of the folder (one photo).</summary>
    private static async Task<(OnsitePrintingView View, Window Window)> ShowFolder(OnSitePrintingViewModel station, string folder)
    {
        // The window is shown before the folder loads so the view is in a live visual tree.
        // Selecting the first tree item then starts the photo filtering and thumbnail work that
        // the wait covers.
        var view = new OnsitePrintingView { DataContext = station };
        var window = new Window { Content = view, Width = 1400, Height = 900 };
        window.Show();
        station.RootFolder = folder;
        await station.LoadFolderTreeData();
        view.FindControl<TreeView>("FolderTree")!.SelectedItem = station.FolderCollection[0];
        await TestWait.Until(() => station.FilteredPhotos.Count == 1 && !station.IsGeneratingThumbnail);
        Dispatcher.UIThread.RunJobs();
        return (view, window);
    }

    private static void Click(Window window, Control control)
    {
        // Headless mouse events are raised on the window, so the control's centre is turned into
        // window coordinates. RunJobs lets the click take effect before the caller checks.
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(at, MouseButton.Left);
        window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
