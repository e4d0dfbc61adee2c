/*
 * Holds the print configuration for one package that a UI binds to, plus the option item types it
 * selects from. The JSON-ignored printer list and SelectedPrinter object are kept in step with
 * SelectedPrinterName, which is not ignored, so a reloaded or copied instance picks its printer
 * again by name through SelectPrinterByName. Per-queue printer settings sit in a dictionary that
 * is replaced rather than changed in place, and Clone and UpdateFrom deep-copy its values so
 * instances never share them. Validate reports problems as one newline-joined message, or null
 * when there are none.
 */
using DalveTro.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;

namespace DalveTro.ViewModels;

public partial class PackageQuantityInfo : ViewModelBase
{
    [ObservableProperty] private string packageIndex;
    [ObservableProperty] private string packageName;
    [ObservableProperty] private double? packageQuantity;
    public PrintPackageViewModel Package { get; set; }
}

/// <summary>
/// Carries the package passed to its constructor to event handlers, read-only after construction.
/// </summary>
public class AddedToPrintJobEventArgs : EventArgs
{
    public AddedToPrintJobEventArgs(PrintPackageViewModel package)
    {
        Package = package;
    }

    public PrintPackageViewModel Package { get; }
}
public partial class PrintPagePackageConfigViewModel : ViewModelBase
{
    [ObservableProperty]
    private bool isEnabled;

    [ObservableProperty]
    private int packageId;

    /// <summary>
    /// Written by OnSelectedPrinterChanged whenever SelectedPrinter changes, and it gates
    /// CanOpenPrinterSettings, so a blank name disables opening settings.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenPrinterSettings))]
    private string selectedPrinterName;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpenPrinterSettings))]
    [property: JsonIgnore]
    private bool isRefreshingPrinters;

    [JsonIgnore]
    public ObservableCollection<PrinterInfo> AvailablePrinters { get; } = new();

    [ObservableProperty]
    [property: JsonIgnore]
    private PrinterInfo selectedPrinter;

    /// <summary>
    /// Keys compare ordinally (case-sensitive), while SelectPrinterByName matches printer names
    /// ignoring case. SetPrinterSettings and UpdateFrom replace the whole dictionary and raise the
    /// change by hand, because this property is not generated.
    /// </summary>
    public Dictionary<string, MacPrinterQueueSettings> PrinterSettingsByQueue { get; set; }
        = new(StringComparer.Ordinal);

    [ObservableProperty]
    private string packageName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsGraphicsOptionSelected))]
    private FileNameOptionItem selectedFileNameOption;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFolderOutputSelected))]
    [NotifyPropertyChangedFor(nameof(IsSelectedPrinterOutputSelected))]
    private OutputOptionItem selectedOutputOption;

    [ObservableProperty]
    private string destinationPath = string.Empty;

    [ObservableProperty]
    private bool addAditionalStrip;

    [ObservableProperty]
    private bool isWatermarkEnabled;

    [ObservableProperty]
    private string watermarkFilePath = string.Empty;

    [ObservableProperty]
    private string graphicsFilePath = string.Empty;

    /// <summary>
    /// Seeds the list with one default entry and selects it, so SelectedPrinter is set before any
    /// printers are applied. Defaults are NoText naming and DefaultPrinter output.
    /// </summary>
    public PrintPagePackageConfigViewModel()
    {
        AvailablePrinters.Add(CreateDefaultPrinterOption());
        SelectedPrinter = AvailablePrinters[0];
        SelectedFileNameOption = EnumHelper.GetFileNameOptionValuesWithDescriptions().First(x => x.Value == FileNameOption.NoText);
        SelectedOutputOption = EnumHelper.GetOutputOptionValuesWithDescriptions().First(x => x.Value == OutputOption.DefaultPrinter);
      
    }
    /// <summary>
    /// Returns a new list on each get. The current selection still matches an entry because
    /// FileNameOptionItem equality compares only Value.
    /// </summary>
    [JsonIgnore]
    public List<FileNameOptionItem> FileNameOptions
    {
        get
        {
            return EnumHelper.GetFileNameOptionValuesWithDescriptions();
        }
    }
    [JsonIgnore]
    public List<OutputOptionItem> OutputOptions
    {
        get
        {
            return EnumHelper.GetOutputOptionValuesWithDescriptions();
        }
    }
    [JsonIgnore]
    public bool IsFolderOutputSelected => SelectedOutputOption?.Value == OutputOption.Folder;
    [JsonIgnore]
    public bool IsSelectedPrinterOutputSelected => SelectedOutputOption?.Value == OutputOption.DefaultPrinter;
    /// <summary>
    /// True on Linux as well as macOS.
    /// </summary>
    [JsonIgnore]
    public bool IsMacOs => OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();
    [JsonIgnore]
    public bool CanOpenPrinterSettings => !string.IsNullOrWhiteSpace(SelectedPrinterName) && !IsRefreshingPrinters;
    [JsonIgnore]
    public bool IsGraphicsOptionSelected => SelectedFileNameOption?.Value == FileNameOption.GraphicsOnly ||
                                            SelectedFileNameOption?.Value == FileNameOption.GraphicsAndFileName;

    /// <summary>
    /// Returns null for a blank name, a null dictionary or an unknown queue. Otherwise it returns
    /// the stored instance, not a copy, so changes to it change this configuration.
    /// </summary>
    public MacPrinterQueueSettings GetPrinterSettings(string queueName)
    {
        return string.IsNullOrWhiteSpace(queueName) == true
                    || PrinterSettingsByQueue == null
                    || PrinterSettingsByQueue.TryGetValue(queueName, out var settings) == false
            ? null
            : settings;
    }

    /// <summary>
    /// Copies the existing entries into a new dictionary and stores a clone of settings under
    /// queueName, overwriting any entry for that queue. settings must be non-null because Clone is
    /// called on it, and a null queueName makes the indexer throw.
    /// </summary>
    public void SetPrinterSettings(string queueName, MacPrinterQueueSettings settings)
    {
        var updatedSettings = new Dictionary<string, MacPrinterQueueSettings>(
            PrinterSettingsByQueue ?? new Dictionary<string, MacPrinterQueueSettings>(),
            StringComparer.Ordinal)
        {
            [queueName] = settings.Clone()
        };

        PrinterSettingsByQueue = updatedSettings;
        OnPropertyChanged(nameof(PrinterSettingsByQueue));
    }
    /// <summary>
    /// The initializer runs after the constructor, so SelectedPrinter is still the constructor's
    /// default and copying SelectedPrinterName does not move it. ApplyAvailablePrinters then
    /// rebuilds the list from this instance's printers and selects again by that name. The option
    /// items and PrinterInfo entries stay shared references.
    /// </summary>
    public PrintPagePackageConfigViewModel Clone()
    {
        var clone = new PrintPagePackageConfigViewModel
        {
            IsEnabled = IsEnabled,
            PackageId = PackageId,
            PackageName = PackageName,
            AddAditionalStrip = AddAditionalStrip,
            SelectedFileNameOption = SelectedFileNameOption,
            SelectedOutputOption = SelectedOutputOption,
            DestinationPath = DestinationPath,
            IsWatermarkEnabled = IsWatermarkEnabled,
            WatermarkFilePath = WatermarkFilePath,
            GraphicsFilePath = GraphicsFilePath,
            SelectedPrinterName = SelectedPrinterName,
            PrinterSettingsByQueue = ClonePrinterSettings()
        };

        clone.ApplyAvailablePrinters(AvailablePrinters);
        return clone;
    }

    /// <summary>
    /// The destination check applies only to enabled packages, but the watermark and graphics
    /// checks run even when disabled. Files are checked on disk at call time. For example, enabled
    /// plus Folder output with a blank path plus a missing watermark file gives two lines.
    /// </summary>
    public string Validate()
    {
        var errors = new List<string>();

        if (IsEnabled && IsFolderOutputSelected && string.IsNullOrWhiteSpace(DestinationPath))
        {
            errors.Add($"\"{PackageName}\" is enabled but destination path is empty.");
        }
        if (IsWatermarkEnabled)
        {
            if (string.IsNullOrWhiteSpace(WatermarkFilePath) || File.Exists(WatermarkFilePath) == false)
            {
                errors.Add($"\"{PackageName}\" watermark is enabled but water mark file is not selected or does not exists.");
            }
        }
        if (SelectedFileNameOption?.Value == FileNameOption.GraphicsOnly ||
            SelectedFileNameOption?.Value == FileNameOption.GraphicsAndFileName)
        {
            if (string.IsNullOrWhiteSpace(GraphicsFilePath) || File.Exists(GraphicsFilePath) == false)
            {
                errors.Add($"\"{PackageName}\" graphhics option is selected but graphhics file is not selected or does not exists.");
            }
        }

        return errors.Count == 0 ? null : string.Join(Environment.NewLine, errors);
    }

    /// <summary>
    /// Copies the same fields as Clone into this existing instance. Setting SelectedPrinterName
    /// alone leaves SelectedPrinter stale, so the final call matches it against this instance's own
    /// printer list, not the source's. If no match is found, the fallback entry's name overwrites
    /// SelectedPrinterName.
    /// </summary>
    public void UpdateFrom(PrintPagePackageConfigViewModel source)
    {
        if (source == null)
        {
            return;
        }

        IsEnabled = source.IsEnabled;
        PackageId = source.PackageId;
        PackageName = source.PackageName;
        AddAditionalStrip = source.AddAditionalStrip;
        SelectedFileNameOption = source.SelectedFileNameOption;
        SelectedOutputOption = source.SelectedOutputOption;
        DestinationPath = source.DestinationPath;
        IsWatermarkEnabled = source.IsWatermarkEnabled;
        WatermarkFilePath = source.WatermarkFilePath;
        GraphicsFilePath = source.GraphicsFilePath;
        SelectedPrinterName = source.SelectedPrinterName;
        PrinterSettingsByQueue = source.ClonePrinterSettings();
        OnPropertyChanged(nameof(PrinterSettingsByQueue));

        SelectPrinterByName(SelectedPrinterName);
    }

    /// <summary>
    /// A null dictionary gives an empty copy, and null values become new default settings objects
    /// instead of staying null.
    /// </summary>
    private Dictionary<string, MacPrinterQueueSettings> ClonePrinterSettings()
    {
        return (PrinterSettingsByQueue ?? new Dictionary<string, MacPrinterQueueSettings>())
            .ToDictionary(
                x => x.Key,
                x => x.Value?.Clone() ?? new MacPrinterQueueSettings(),
                StringComparer.Ordinal);
    }

    /// <summary>
    /// The name is read before the list is rebuilt so the selection can be restored afterwards.
    /// </summary>
    public void ApplyAvailablePrinters(IEnumerable<PrinterInfo> printers)
    {
        var currentSelection = SelectedPrinterName;
        var printerList = printers?.ToList() ?? new List<PrinterInfo>();

        // Prepends the default unless some entry already has a null Name, which marks the default.
        // For example, [A, B] becomes [default, A, B], and a saved name "b" then matches B.
        if (printerList.Any(x => x.Name == null) == false)
        {
            printerList.Insert(0, CreateDefaultPrinterOption());
        }

        if (printerList.Count == 0)
        {
            printerList.Add(CreateDefaultPrinterOption());
        }

        AvailablePrinters.Clear();
        foreach (var printer in printerList)
        {
            AvailablePrinters.Add(printer);
        }

        SelectPrinterByName(currentSelection);
    }

    public static PrinterInfo CreateDefaultPrinterOption()
    {
        return PrinterInfo.CreateDefaultPrinterOption();
    }

    /// <summary>
    /// The match ignores case, and a null printerName matches the null-named entry because
    /// string.Equals treats two nulls as equal. If nothing matches, it falls back to the null-named
    /// entry, or else to a fresh default that is not added to the list.
    /// </summary>
    private void SelectPrinterByName(string printerName)
    {
        var selectedPrinter = AvailablePrinters.FirstOrDefault(x =>
            string.Equals(x.Name, printerName, StringComparison.OrdinalIgnoreCase));

        if (selectedPrinter == null)
        {
            selectedPrinter = AvailablePrinters.FirstOrDefault(x => x.Name == null) ??
                              CreateDefaultPrinterOption();
        }

        SelectedPrinter = selectedPrinter;
    }
    /// <summary>
    /// Hook called by the generated SelectedPrinter setter. A null selection clears the name.
    /// </summary>
    partial void OnSelectedPrinterChanged(PrinterInfo value)
    {
        SelectedPrinterName = value?.Name;
    }
}
/// <summary>
/// Equality and hash code use only Value, so Description and OptionText are ignored and items from
/// separate helper calls compare equal.
/// </summary>
public class FileNameOptionItem
{
    public FileNameOption Value { get; set; }
    public string Description { get; set; }
    public string? OptionText { get; set; }

    public bool Equals(FileNameOptionItem other)
    {
        if (other == null)
            return false;

        return Value.Equals(other.Value);
    }

    public override bool Equals(object obj)
    {
        if (obj is FileNameOptionItem other)
            return Equals(other);

        return false;
    }

    public override int GetHashCode()
    {
        return Value.GetHashCode();
    }
}
/// <summary>
/// Equality and hash code depend on Value alone, as with FileNameOptionItem, so
/// SelectedOutputOption still matches an entry in a freshly built OutputOptions list.
/// </summary>
public class OutputOptionItem
{
    public OutputOption Value { get; set; }
    public string Description { get; set; } = string.Empty;

    public bool Equals(OutputOptionItem other)
    {
        if (other == null)
            return false;

        return Value.Equals(other.Value);
    }

    public override bool Equals(object obj)
    {
        if (obj is OutputOptionItem other)
            return Equals(other);

        return false;
    }

    public override int GetHashCode()
    {
        return Value.GetHashCode();
    }
}
