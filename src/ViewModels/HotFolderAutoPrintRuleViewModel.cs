/*
 * Holds one hot-folder auto-print rule being edited: a folder path plus a package chosen from a
 * list of options that can be replaced. The constructor fills the options through
 * ReplacePackageOptions, and callers can call it again later to swap in a new list while keeping
 * the chosen package where possible.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.ViewModels;

public partial class HotFolderAutoPrintRuleViewModel : ViewModelBase
{
    public HotFolderAutoPrintRuleViewModel(IReadOnlyList<PrintPagePackageConfigViewModel> printToPackageOptions)
    {
        ReplacePackageOptions(printToPackageOptions);
    }

    public void ReplacePackageOptions(IReadOnlyList<PrintPagePackageConfigViewModel> printToPackageOptions)
    {
        // The selection is remembered by PackageId, not by reference, so a rebuilt list of new
        // objects still matches; a null id or one of zero or below counts as no selection.
        int? previousPackageId = SelectedPrintToPackage?.PackageId;

        PrintToPackageOptions.Clear();
        foreach (PrintPagePackageConfigViewModel package in printToPackageOptions)
            PrintToPackageOptions.Add(package);

        if (previousPackageId is > 0)
        {
            PrintPagePackageConfigViewModel? matchedPackage = PrintToPackageOptions.FirstOrDefault(p => p.PackageId == previousPackageId);
            if (matchedPackage != null)
            {
                SelectedPrintToPackage = matchedPackage;
                return;
            }
        }

        // With no prior selection or no match, the first option is chosen: a previous id of 3 with
        // new ids 1 and 2 selects id 1. An empty list leaves null.
        SelectedPrintToPackage = PrintToPackageOptions.FirstOrDefault();
    }

    public ObservableCollection<PrintPagePackageConfigViewModel> PrintToPackageOptions { get; } = new();

    [ObservableProperty]
    private PrintPagePackageConfigViewModel? selectedPrintToPackage;

    [ObservableProperty]
    private string hotFolderPath = string.Empty;
}
