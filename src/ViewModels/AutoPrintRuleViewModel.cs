/*
 * Holds the editable state of one auto-print rule, with change notifications generated by the
 * toolkit attributes. The package list can be replaced at any time, and the current selection is
 * kept by package id when the new list still has it; otherwise the first option is selected.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using DalveTro.Enums;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using DalveTro.Models;

namespace DalveTro.ViewModels
{
    public partial class AutoPrintRuleViewModel : ViewModelBase
    {
        /// <summary>
        /// False when no package is selected; re-announced whenever the selected package changes,
        /// through the attribute on its backing field.
        /// </summary>
        public bool IsOrderInfoOnTwoInchStripVisible => SelectedPrintToPackage?.AddAditionalStrip ?? false;
        
        public ObservableCollection<PrintPagePackageConfigViewModel> PrintToPackageOptions { get; } = new();
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsOrderInfoOnTwoInchStripVisible))]
        private PrintPagePackageConfigViewModel selectedPrintToPackage;

        public IReadOnlyList<MatchTypeOptionItem> MatchTypeOptions { get; } = MatchTypeEnumHelper.GetValuesWithDescriptions();

        [ObservableProperty]
        private MatchTypeOptionItem selectedMatchType;

        [ObservableProperty]
        private string packageMatchText = string.Empty;

        [ObservableProperty]
        private AutoPrintRuleSource source;

        [ObservableProperty]
        private bool orderInfoOnTwoInchStrip = true;


        public AutoPrintRuleViewModel(IReadOnlyList<PrintPagePackageConfigViewModel> printToPackageOptions)
        {
            ReplacePackageOptions(printToPackageOptions);
            // Defaults to the Contains entry; stays null if the options lack it.
            SelectedMatchType = MatchTypeOptions.FirstOrDefault(x => x.Value == MatchType.Contains);
        }

        public void ReplacePackageOptions(IReadOnlyList<PrintPagePackageConfigViewModel> printToPackageOptions)
        {
            // Captured before clearing so the selection can be restored by id afterwards.
            var previousPackageId = SelectedPrintToPackage?.PackageId;
            PrintToPackageOptions.Clear();

            foreach (var option in printToPackageOptions)
            {
                PrintToPackageOptions.Add(option);
            }

            // Ids of zero or less are never matched, so with previous id 0 and options [5, 7],
            // package 5 is selected.
            if (previousPackageId.HasValue && previousPackageId.Value > 0)
            {
                var matchingOption = PrintToPackageOptions.FirstOrDefault(p =>
                    p.PackageId == previousPackageId);

                if (matchingOption != null)
                {
                    SelectedPrintToPackage = matchingOption;
                    return;
                }
            }

            // Null when the new list is empty.
            SelectedPrintToPackage = PrintToPackageOptions.FirstOrDefault();
            
        }
    }
}
