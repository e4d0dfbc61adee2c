/*
 * Represents one numbered hot-folder rule card with its folder path and chosen package;
 * ReplacePackageOptions refills the options while keeping the prior choice if its PackageId is
 * still offered.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace DalveTro.ViewModels;

public partial class HotFolderRuleCardItem : ObservableObject
{
    [ObservableProperty]
    private int ruleNumber;

    [ObservableProperty]
    private PrintPagePackageConfigViewModel? selectedPrintToPackage;

    [ObservableProperty]
    private string hotFolderPath = string.Empty;

    public ObservableCollection<PrintPagePackageConfigViewModel> PrintToPackageOptions { get; } = new();

    public void ReplacePackageOptions(IReadOnlyList<PrintPagePackageConfigViewModel> options)
    {
        int? previousPackageId = SelectedPrintToPackage?.PackageId;

        PrintToPackageOptions.Clear();
        foreach (PrintPagePackageConfigViewModel package in options)
            PrintToPackageOptions.Add(package);

        // Only a positive prior id is looked up: a prior id of 3 with new ids 1 and 3 reselects
        // the new object with id 3.
        if (previousPackageId is > 0)
        {
            PrintPagePackageConfigViewModel? matchedPackage = PrintToPackageOptions.FirstOrDefault(p => p.PackageId == previousPackageId);
            if (matchedPackage != null)
            {
                SelectedPrintToPackage = matchedPackage;
                return;
            }
        }

        // Otherwise the first option is chosen, or null if the list is empty.
        SelectedPrintToPackage = PrintToPackageOptions.FirstOrDefault();
    }
}
