/*
 * Holds a settings screen for six print-page packages, each kept twice: a saved canonical instance
 * loaded from JSON strings in ISettingsService, and an editable clone bound to the form. Every
 * PropertyChanged on an editable clone sets IsDirty, which gates the Save command, except while
 * _suppressDirtyTracking is set as printer lists or refresh flags are pushed into the clones. Save
 * validates all six clones, copies them into the canonical packages and writes each back as JSON;
 * Cancel copies the canonical packages back over the clones. Export and Import move the canonical
 * packages to and from a six-row CSV file, and OpenPrinterSettings edits per-printer options
 * through a modal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CsvHelper;
using CsvHelper.Configuration;
using DalveTro.Extensions;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Platforms.MacOS.Printing;
using DalveTro.ViewModels;

namespace DalveTro.ViewModels;

public partial class OnsitePrintingSettingsViewModel: ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IMessageBoxService _messageBoxService;
    private readonly IPhotoPrintService _photoPrintService;
    private readonly MacPrinterPpdService _printerPpdService;
    /// <summary>
    /// The six editable clones in slot order, fixed at construction. Printer refresh and validation
    /// iterate this list, so the Editable properties are updated in place with UpdateFrom and never
    /// reassigned; otherwise this list and the dirty subscriptions would point at stale instances.
    /// </summary>
    private readonly IReadOnlyList<PrintPagePackageConfigViewModel> _editablePackages;
    /// <summary>
    /// Set while the view model itself writes into the editable clones, so those writes are not
    /// counted as user edits; it is always reset in a finally block.
    /// </summary>
    private bool _suppressDirtyTracking;
    /// <summary>
    /// Makes LoadAvailablePrintersAsync run the printer query only once per instance.
    /// </summary>
    private bool _hasLoadedAvailablePrinters;
    
    /// <summary>
    /// True once any editable clone has changed since opening, saving, cancelling or importing;
    /// CanSave reads it.
    /// </summary>
    [ObservableProperty] private bool isDirty;
    
    // Canonical (saved) packages
    [ObservableProperty] private PrintPagePackageConfigViewModel firstPackage = new() { PackageId = 1 };
    [ObservableProperty] private PrintPagePackageConfigViewModel secondPackage = new() { PackageId = 2 };
    [ObservableProperty] private PrintPagePackageConfigViewModel thirdPackage = new() { PackageId = 3 };
    [ObservableProperty] private PrintPagePackageConfigViewModel fourthPackage = new() { PackageId = 4 };
    [ObservableProperty] private PrintPagePackageConfigViewModel fifthPackage = new() { PackageId = 5 };
    [ObservableProperty] private PrintPagePackageConfigViewModel sixthPackage = new() { PackageId = 6 };
    
    /// <summary>
    /// Save raises PackagesSaved and then CloseRequested; Import raises only PackagesSaved, leaving
    /// the window open; Cancel raises only CloseRequested.
    /// </summary>
    public event Action? CloseRequested;
    public event Action? PackagesSaved;

    // Editable copies
    [ObservableProperty] private PrintPagePackageConfigViewModel editableFirstPackage = new();
    [ObservableProperty] private PrintPagePackageConfigViewModel editableSecondPackage = new();
    [ObservableProperty] private PrintPagePackageConfigViewModel editableThirdPackage = new();
    [ObservableProperty] private PrintPagePackageConfigViewModel editableFourthPackage = new();
    [ObservableProperty] private PrintPagePackageConfigViewModel editableFifthPackage = new();
    [ObservableProperty] private PrintPagePackageConfigViewModel editableSixthPackage = new();
    /// <summary>
    /// Shared by loading, saving and exporting. Case-insensitive names let stored JSON bind
    /// regardless of property casing, and compact output keeps each package in one settings string
    /// or CSV cell.
    /// </summary>
    private JsonSerializerOptions options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = false
    };
    public OnsitePrintingSettingsViewModel(
        ISettingsService settingsService,
        IMessageBoxService messageBoxService,
        IPhotoPrintService photoPrintService,
        MacPrinterPpdService printerPpdService)
    {
        _settingsService = settingsService;
        _messageBoxService = messageBoxService;
        _photoPrintService = photoPrintService;
        _printerPpdService = printerPpdService;

        // Canonical packages must be loaded before cloning so the clones start from the saved
        // state. Slots whose JSON fails to deserialize keep their default instance, which has only
        // the PackageId set.
        LoadPackages();
        EditableFirstPackage = FirstPackage.Clone();
        EditableSecondPackage = SecondPackage.Clone();
        EditableThirdPackage = ThirdPackage.Clone();
        EditableFourthPackage = FourthPackage.Clone();
        EditableFifthPackage = FifthPackage.Clone();
        EditableSixthPackage = SixthPackage.Clone();
        _editablePackages =
        [
            EditableFirstPackage,
            EditableSecondPackage,
            EditableThirdPackage,
            EditableFourthPackage,
            EditableFifthPackage,
            EditableSixthPackage
        ];
        // Subscriptions are added after the clones are built and listed, so the cloning itself
        // does not mark the view dirty.
        SubscribeEditable(EditableFirstPackage);
        SubscribeEditable(EditableSecondPackage);
        SubscribeEditable(EditableThirdPackage);
        SubscribeEditable(EditableFourthPackage);
        SubscribeEditable(EditableFifthPackage);
        SubscribeEditable(EditableSixthPackage);

        IsDirty = false; // clean on open
    }
    
    private void SubscribeEditable(PrintPagePackageConfigViewModel editable)
    {
        if (editable is null) return;

        // Any property change inside the editable package => mark dirty
        editable.PropertyChanged += (_, _) =>
        {
            // Programmatic updates such as printer list refreshes set this flag so that they do
            // not enable Save.
            if (_suppressDirtyTracking)
            {
                return;
            }

            IsDirty = true;
            // The IsDirty property does not re-query the command by itself, so CanSave is
            // re-evaluated explicitly here through OnUi.
            OnUi(() => SaveCommand.NotifyCanExecuteChanged());
        };
    }

    /// <summary>
    /// Loads printers initially without showing an error dialog on failure. The flag is set before
    /// awaiting, so a second call during or after the first returns at once; later reloads go
    /// through RefreshPrintersCommand.
    /// </summary>
    public async Task LoadAvailablePrintersAsync()
    {
        if (_hasLoadedAvailablePrinters)
        {
            return;
        }

        _hasLoadedAvailablePrinters = true;
        await RefreshPrintersCoreAsync(showError: false);
    }
    
    [RelayCommand]
    private async Task RefreshPrinters()
    {
        // Manual refresh, unlike the initial load, reports failures to the user.
        await RefreshPrintersCoreAsync(showError: true);
    }

    /// <summary>
    /// Opens the printer options modal for one package's selected printer, only on macOS or Linux
    /// and only when a printer is selected. The applied result is stored on that package under the
    /// printer name.
    /// </summary>
    [RelayCommand]
    private async Task OpenPrinterSettings(PrintPagePackageConfigViewModel? package)
    {
        // Captured before awaiting so the loaded options and the stored result stay tied to the
        // printer that was chosen when the command started.
        var selectedPrinterName = package?.SelectedPrinterName;
        if (!(OperatingSystem.IsMacOS() || OperatingSystem.IsLinux()) ||
            string.IsNullOrWhiteSpace(selectedPrinterName) ||
            package is null)
        {
            return;
        }

        try
        {
            var (ppd, currentOptions) = await _printerPpdService.LoadAsync(selectedPrinterName);
            // If the user picked a different printer while the options were loading, the result is
            // dropped rather than shown for the wrong queue.
            if (!string.Equals(package.SelectedPrinterName, selectedPrinterName, StringComparison.Ordinal))
            {
                return;
            }

            // Settings already stored for this printer are handed to the modal together with the
            // current options returned by LoadAsync.
            var existingSettings = package.GetPrinterSettings(selectedPrinterName);
            var modalViewModel = new PrinterSettingsModalViewModel(
                selectedPrinterName,
                ppd,
                currentOptions,
                existingSettings);

            var applied = await _messageBoxService.ShowModal(modalViewModel);
            // A null result means the modal was closed without applying, so nothing is stored.
            if (applied is null)
            {
                return;
            }

            // The write to the bound package is marshalled onto the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                package.SetPrinterSettings(selectedPrinterName, applied.CreateSettings());
            });
        }
        catch (Exception exception)
        {
            // Loading, showing the modal and storing the result all share this handler, so any
            // failure is logged with the printer name and reported once.
            Serilog.Log.Error(exception, "Failed to load print settings for printer {PrinterName}", selectedPrinterName);
            await _messageBoxService.ShowError(
                "Print Settings",
                $"Could not load printer settings for '{selectedPrinterName}'. See the log for details.");
        }
    }

    /// <summary>
    /// Queries the available printers and pushes the list into every editable clone, flagging the
    /// clones as refreshing while the query runs. On failure each clone gets a one-item list
    /// holding the default printer option, so a selection remains possible.
    /// </summary>
    private async Task RefreshPrintersCoreAsync(bool showError)
    {
        SetPackagePrinterRefreshState(isRefreshing: true);
        try
        {
            var printers = await _photoPrintService.GetAvailablePrintersAsync();
            ApplyPrintersToEditablePackages(printers);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to refresh available printers");
            ApplyPrintersToEditablePackages([PrintPagePackageConfigViewModel.CreateDefaultPrinterOption()]);

            // Only the explicit refresh command shows the dialog; the initial load fails silently
            // apart from the log entry.
            if (showError)
            {
                await _messageBoxService.ShowError(
                    "Printer refresh failed",
                    "Unable to refresh printers. The Default System Printer option is still available.");
            }
        }
        finally
        {
            // Runs on success and failure alike, so the clones never stay in the refreshing state.
            SetPackagePrinterRefreshState(isRefreshing: false);
        }
    }

    /// <summary>
    /// Available printers are not user edits, so they are applied with dirty tracking suppressed.
    /// </summary>
    private void ApplyPrintersToEditablePackages(IReadOnlyList<PrinterInfo> printers)
    {
        _suppressDirtyTracking = true;
        try
        {
            foreach (var package in _editablePackages)
            {
                package.ApplyAvailablePrinters(printers);
            }
        }
        finally
        {
            _suppressDirtyTracking = false;
        }
    }

    /// <summary>
    /// The refreshing flag is a property of each clone, so it is also set with dirty tracking
    /// suppressed.
    /// </summary>
    private void SetPackagePrinterRefreshState(bool isRefreshing)
    {
        _suppressDirtyTracking = true;
        try
        {
            foreach (var package in _editablePackages)
            {
                package.IsRefreshingPrinters = isRefreshing;
            }
        }
        finally
        {
            _suppressDirtyTracking = false;
        }
    }

    /// <summary>
    /// Replaces each canonical package, slot by slot, with the instance deserialized from its
    /// settings string. A slot whose JSON fails TryDeserialize keeps its current instance.
    /// </summary>
    private void LoadPackages()
    {
        if (_settingsService.OnSitePrintingFirstPackageSettingsJson.TryDeserialize<PrintPagePackageConfigViewModel>(options, out var first))
        {
            FirstPackage = first;
            // PackageId comes from the slot, not from the stored JSON, so the slots keep ids 1 to
            // 6 in order.
            FirstPackage.PackageId = 1;
        }

        if (_settingsService.OnSitePrintingSecondPackageSettingsJson.TryDeserialize<PrintPagePackageConfigViewModel>(options, out var second))
        {
            SecondPackage = second;
            SecondPackage.PackageId = 2;
        }
        
        if (_settingsService.OnSitePrintingThirdPackageSettingsJson.TryDeserialize<PrintPagePackageConfigViewModel>(options, out var third))
        {
            ThirdPackage = third;
            ThirdPackage.PackageId = 3;
        }

        if (_settingsService.OnSitePrintingFourthPackageSettingsJson.TryDeserialize<PrintPagePackageConfigViewModel>(options, out var fourth))
        {
            FourthPackage = fourth;
            FourthPackage.PackageId = 4;
        }

        if (_settingsService.OnSitePrintingFifthPackageSettingsJson.TryDeserialize<PrintPagePackageConfigViewModel>(options, out var fifth))
        {
            FifthPackage = fifth;
            FifthPackage.PackageId = 5;
        }

        if (_settingsService.OnSitePrintingSixthPackageSettingsJson.TryDeserialize<PrintPagePackageConfigViewModel>(options, out var sixth))
        {
            SixthPackage = sixth;
            SixthPackage.PackageId = 6;
        }
    }
    
    /// <summary>
    /// Enabled only while IsDirty is true; each place that changes IsDirty calls
    /// NotifyCanExecuteChanged.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save()
    {
        // Validate ALL editables (not just first)
        var errors = _editablePackages
            .Select(p => p.Validate())
            .Where(msg => msg is not null)
            .ToList();

        // Each non-null Validate message becomes one line. If, say, packages two and five fail,
        // both messages are shown together and nothing is saved.
        if (errors.Count > 0)
        {
            await _messageBoxService.ShowError("Validation error", string.Join(Environment.NewLine, errors!));
            return;
        }

        // Persist: apply editables to canonical VMs
        FirstPackage.UpdateFrom(EditableFirstPackage);
        SecondPackage.UpdateFrom(EditableSecondPackage);
        ThirdPackage.UpdateFrom(EditableThirdPackage);
        FourthPackage.UpdateFrom(EditableFourthPackage);
        FifthPackage.UpdateFrom(EditableFifthPackage);
        SixthPackage.UpdateFrom(EditableSixthPackage);

        // Each canonical package is stored as its own settings string, which LoadPackages reads
        // back on the next construction.
        _settingsService.OnSitePrintingFirstPackageSettingsJson = JsonSerializer.Serialize(FirstPackage, options);
        _settingsService.OnSitePrintingSecondPackageSettingsJson = JsonSerializer.Serialize(SecondPackage, options);
        _settingsService.OnSitePrintingThirdPackageSettingsJson = JsonSerializer.Serialize(ThirdPackage, options);
        _settingsService.OnSitePrintingFourthPackageSettingsJson = JsonSerializer.Serialize(FourthPackage, options);
        _settingsService.OnSitePrintingFifthPackageSettingsJson = JsonSerializer.Serialize(FifthPackage, options);
        _settingsService.OnSitePrintingSixthPackageSettingsJson = JsonSerializer.Serialize(SixthPackage, options);

        // Cleared only after persisting, so a failed validation leaves the form dirty and Save
        // still enabled.
        IsDirty = false;
        OnUi(() => SaveCommand.NotifyCanExecuteChanged());

        // Listeners are told about the new packages before the window is asked to close.
        PackagesSaved?.Invoke();
        CloseRequested?.Invoke();
    }

    private bool CanSave() => IsDirty;

    /// <summary>
    /// Discards edits by copying the canonical packages over the clones in place, which keeps the
    /// clones' identity and subscriptions.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Revert editables to saved canonical state
        EditableFirstPackage.UpdateFrom(FirstPackage);
        EditableSecondPackage.UpdateFrom(SecondPackage);
        EditableThirdPackage.UpdateFrom(ThirdPackage);
        EditableFourthPackage.UpdateFrom(FourthPackage);
        EditableFifthPackage.UpdateFrom(FifthPackage);
        EditableSixthPackage.UpdateFrom(SixthPackage);

        // Set after the UpdateFrom calls, so change notifications raised while reverting do not
        // leave the view dirty.
        IsDirty = false;
        OnUi(() => SaveCommand.NotifyCanExecuteChanged());

        CloseRequested?.Invoke();
    }

    /// <summary>
    /// Writes the saved canonical packages, not the editable clones, as a header row plus six data
    /// rows; unsaved edits are therefore not exported.
    /// </summary>
    public async Task Export(string exportCsvPath)
    {
        try
        {
            // Builds one row per slot in order 1 to 6. Null strings become empty, missing options
            // fall back to NoText and DefaultPrinter and are written as enum names, and the
            // per-printer settings dictionary becomes a single JSON column that MapEditableFromCsv
            // parses back.
            var rows = new[]
            {
                FirstPackage, SecondPackage, ThirdPackage, FourthPackage, FifthPackage, SixthPackage
            }.Select(x => new PrintPagePackageConfigCsvRow
            {
                IsEnabled = x.IsEnabled,
                PackageName = x.PackageName ?? string.Empty,
                AddAdditionalStrip = x.AddAditionalStrip,
                SelectedFileNameOption = (x.SelectedFileNameOption?.Value ?? FileNameOption.NoText).ToString(),
                DestinationPath = x.DestinationPath ?? string.Empty,
                IsWatermarkEnabled = x.IsWatermarkEnabled,
                WatermarkFilePath = x.WatermarkFilePath ?? string.Empty,
                SelectedOutputOption = (x.SelectedOutputOption?.Value ?? OutputOption.DefaultPrinter).ToString(),
                SelectedPrinterName = x.SelectedPrinterName ?? string.Empty,
                PrinterSettingsJson = JsonSerializer.Serialize(x.PrinterSettingsByQueue, options)
            });           
            // The file is overwritten rather than appended to.
            using var writer = new StreamWriter(exportCsvPath, false, new UTF8Encoding(true)); // BOM -> Excel-friendly
            using var csv = new CsvWriter(writer, System.Globalization.CultureInfo.InvariantCulture);
            // Header names come from PrintPagePackageConfigCsvRow, and NextRecord ends each row.
            csv.WriteHeader<PrintPagePackageConfigCsvRow>();
            csv.NextRecord();

            foreach (var row in rows)
            {
                csv.WriteRecord(row);
                csv.NextRecord();
            }
            
            await _messageBoxService.ShowSuccess("Export successful", $"Packages saved to:\n{exportCsvPath}");
        }
        catch (Exception ex)
        {
            // Any IO or serialization failure ends in the same generic dialog.
            await _messageBoxService.ShowError("Export failed", $"Exporting packages to csv failed.");
        }
    }
     
    
    /// <summary>
    /// After confirmation, overwrites all six canonical packages from a CSV file and persists them.
    /// It then re-seeds the editable clones so the form shows the imported values as clean.
    /// </summary>
    public async Task Import(string importCsvPath)
    { 
        try
        {
            var confirm = await _messageBoxService.ShowConfirm("Import Packages", $"Importing packages will overwrite all current package settings. Do you want to continue?", "Yes", "No");
            if(confirm == false) return;
            List<PrintPagePackageConfigCsvRow> rows;
            using (var reader = new StreamReader(importCsvPath, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                // The null handlers make missing columns and unmatched headers tolerated instead
                // of throwing, so absent fields keep the row type's defaults.
                var csvCfg = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
                {
                    MissingFieldFound = null,
                    HeaderValidated = null
                };
                using (var csv = new CsvReader(reader, csvCfg))
                {
                    rows = csv.GetRecords<PrintPagePackageConfigCsvRow>().ToList();
                }
            }
            // Rows beyond the sixth are ignored. A missing row maps from an empty row, giving a
            // package with empty strings, NoText, DefaultPrinter and no printer. All six rows are
            // mapped before any package changes, so a mapping failure leaves the current packages
            // untouched.
            var p1 = MapEditableFromCsv(rows.ElementAtOrDefault(0) ?? new PrintPagePackageConfigCsvRow());
            var p2 = MapEditableFromCsv(rows.ElementAtOrDefault(1) ?? new PrintPagePackageConfigCsvRow());
            var p3 = MapEditableFromCsv(rows.ElementAtOrDefault(2) ?? new PrintPagePackageConfigCsvRow());
            var p4 = MapEditableFromCsv(rows.ElementAtOrDefault(3) ?? new PrintPagePackageConfigCsvRow());
            var p5 = MapEditableFromCsv(rows.ElementAtOrDefault(4) ?? new PrintPagePackageConfigCsvRow());
            var p6 = MapEditableFromCsv(rows.ElementAtOrDefault(5) ?? new PrintPagePackageConfigCsvRow());
            // Import directly into CANONICAL and persist them
            FirstPackage.UpdateFrom(p1);
            SecondPackage.UpdateFrom(p2);
            ThirdPackage.UpdateFrom(p3);
            FourthPackage.UpdateFrom(p4);
            FifthPackage.UpdateFrom(p5);
            SixthPackage.UpdateFrom(p6);
            
            // Persisted straight away, because the import bypasses the Save command.
            _settingsService.OnSitePrintingFirstPackageSettingsJson = JsonSerializer.Serialize(FirstPackage, options);
            _settingsService.OnSitePrintingSecondPackageSettingsJson = JsonSerializer.Serialize(SecondPackage, options);
            _settingsService.OnSitePrintingThirdPackageSettingsJson = JsonSerializer.Serialize(ThirdPackage, options);
            _settingsService.OnSitePrintingFourthPackageSettingsJson = JsonSerializer.Serialize(FourthPackage, options);
            _settingsService.OnSitePrintingFifthPackageSettingsJson = JsonSerializer.Serialize(FifthPackage, options);
            _settingsService.OnSitePrintingSixthPackageSettingsJson = JsonSerializer.Serialize(SixthPackage, options);
            
            // Rebuilds the canonical packages from the strings just written, so they match what a
            // later start would load and each slot has its PackageId restored.
            LoadPackages();
            
            // Re-seed editables from canonical, and clear dirty
            EditableFirstPackage.UpdateFrom(FirstPackage);
            EditableSecondPackage.UpdateFrom(SecondPackage);
            EditableThirdPackage.UpdateFrom(ThirdPackage);
            EditableFourthPackage.UpdateFrom(FourthPackage);
            EditableFifthPackage.UpdateFrom(FifthPackage);
            EditableSixthPackage.UpdateFrom(SixthPackage);

            // As in Cancel, cleared after re-seeding so that the notifications from UpdateFrom do
            // not count as edits.
            IsDirty = false;
            OnUi(() => SaveCommand.NotifyCanExecuteChanged());

            // Notify so main page refreshes UI right away
            PackagesSaved?.Invoke();

            await _messageBoxService.ShowSuccess("Import successful", "Packages Imported from file.");
        }
        catch (Exception ex)
        {
            await _messageBoxService.ShowError("Import failed", "Importing packages failed.Check file format and try again.");
        }
    }
    /// <summary>
    /// Converts one CSV row into a package view model, falling back to defaults for anything
    /// unparsable. The option names are turned back into the EnumHelper entries that the form binds
    /// to.
    /// </summary>
    internal static PrintPagePackageConfigViewModel MapEditableFromCsv(PrintPagePackageConfigCsvRow r)
    {
        // Enum names are matched case-insensitively; an empty or unrecognised value falls back to
        // NoText, so an empty cell yields NoText.
        if (!Enum.TryParse<FileNameOption>(r.SelectedFileNameOption, ignoreCase: true, out var enumVal))
            enumVal = FileNameOption.NoText;

        // First throws if EnumHelper has no entry for the parsed value, which ends the import
        // through its catch.
        var selectedFileName = EnumHelper
            .GetFileNameOptionValuesWithDescriptions()
            .First(x => x.Value == enumVal);

        
        if (!Enum.TryParse<OutputOption>(r.SelectedOutputOption, ignoreCase: true, out var outputEnumVal))
            outputEnumVal = OutputOption.DefaultPrinter;

        var selectedOutput = EnumHelper
            .GetOutputOptionValuesWithDescriptions()
            .First(x => x.Value == outputEnumVal);

        // A blank printer name becomes null rather than an empty string. A blank settings column,
        // or one holding JSON null, yields an empty ordinal-keyed dictionary. Malformed JSON
        // throws and aborts the import.
        return new PrintPagePackageConfigViewModel
        {
            IsEnabled = r.IsEnabled,
            PackageName = r.PackageName ?? string.Empty,
            AddAditionalStrip = r.AddAdditionalStrip,
            SelectedFileNameOption = selectedFileName,
            DestinationPath = r.DestinationPath ?? string.Empty,
            IsWatermarkEnabled = r.IsWatermarkEnabled,
            WatermarkFilePath = r.WatermarkFilePath ?? string.Empty,
            SelectedOutputOption = selectedOutput, 
            SelectedPrinterName = string.IsNullOrWhiteSpace(r.SelectedPrinterName)
                ? null
                : r.SelectedPrinterName,
            PrinterSettingsByQueue = string.IsNullOrWhiteSpace(r.PrinterSettingsJson)
                ? new Dictionary<string, MacPrinterQueueSettings>(StringComparer.Ordinal)
                : JsonSerializer.Deserialize<Dictionary<string, MacPrinterQueueSettings>>(r.PrinterSettingsJson) ??
                  new Dictionary<string, MacPrinterQueueSettings>(StringComparer.Ordinal)
        };
    }
}
