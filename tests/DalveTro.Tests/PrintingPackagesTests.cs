/*
 * Edits the second on-site printing package, saves it, exports the packages to CSV, then renames
 * and saves the package again. Importing the CSV must bring back the exported name and paper size.
 * The finally block restores the package from a clone taken first and saves it, so the stored
 * settings end as they began.
 */
using Avalonia.Headless.XUnit;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.ViewModels;
using static DalveTro.Tests.PrintingTestSupport;

namespace DalveTro.Tests;

/// <summary>The print packages page from the program's container: Save stores a package with its printer options, a CSV export
/// imports again (through the stored settings); the package is saved back as it was afterwards.</summary>
[Collection("Preferences")]
public class PrintingPackagesTests
{
    [AvaloniaFact]
    public async Task SavedPackageIsStoredAndItsCsvExportImportsAgainWithItsPrinterOptions()
    {
        var packages = TestApp.Get<OnsitePrintingSettingsViewModel>();
        // The clone is taken before any edit because the editable package is changed in place and
        // restored from this copy at the end.
        var saved = packages.SecondPackage.Clone();
        var second = packages.EditableSecondPackage;
        var name = "Wallet " + Guid.NewGuid().ToString("N")[..4];
        try
        {
            (second.IsEnabled, second.PackageName, second.SelectedPrinterName) = (true, name, Queue);
            second.SetPrinterSettings(Queue, new MacPrinterQueueSettings { UsePrinterDefaults = false, PaperSizeCode = "A5" });
            // Changing the editable package's fields marks the page dirty before Save.
            Assert.True(packages.IsDirty);

            await packages.SaveCommand.ExecuteAsync(null);

            Assert.Equal((2, name, Queue), (packages.SecondPackage.PackageId, packages.SecondPackage.PackageName, packages.SecondPackage.SelectedPrinterName));
            Assert.Contains(name, TestApp.Get<ISettingsService>().OnSitePrintingSecondPackageSettingsJson);

            var csv = Path.Combine(NewTempDir(), "packages.csv");
            await TestWait.AnsweringTheDialog(packages.Export(csv));
            second.PackageName = "Changed";
            await packages.SaveCommand.ExecuteAsync(null);
            var import = packages.Import(csv);
            // The import first asks for confirmation; this call answers that question, and the
            // next awaits the import and returns the final dialog's text.
            await TestWait.AnsweringTheDialog(Task.CompletedTask); // "overwrite all current package settings?": Yes
            Assert.Contains("Packages Imported", await TestWait.AnsweringTheDialog(import));

            Assert.Equal(name, packages.SecondPackage.PackageName);
            // The editable package also shows the imported printer settings for the queue.
            Assert.Equal("A5", second.GetPrinterSettings(Queue)?.PaperSizeCode);
        }
        finally
        {
            second.UpdateFrom(saved);
            await packages.SaveCommand.ExecuteAsync(null);
        }
    }
}
