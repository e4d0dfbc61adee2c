using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Threading;
using DalveTro.ViewModels;
using Avalonia.Headless.XUnit;
using Microsoft.Extensions.DependencyInjection;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>The On-Site Printing page: a folder's photo picked in the view, put in a package with key 1 and printed to the CUPS "PDF" queue.</summary>
[Collection("Preferences")]
public class PrintingStationViewTests
{
    /// <summary>The program's container, as App builds it.</summary>
    private static readonly Lazy<IServiceProvider> AppServices = new(() => { App.ConfigureServices(); return App.Services; });

    [AvaloniaFact]
    public async Task PhotoPickedInTheViewPrintsThroughThePackageOfKey1()
    {
        var services = AppServices.Value;
        var station = services.GetRequiredService<OnSitePrintingViewModel>();
        var config = services.GetRequiredService<OnsitePrintingSettingsViewModel>().FirstPackage;
        var saved = config.Clone();
        config.UpdateFrom(Package("Station to PDF"));
        station.RefreshPackagesFromSettings();
        var stem = "stationview-" + Guid.NewGuid().ToString("N")[..8];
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
            File.Delete(pdf);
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
