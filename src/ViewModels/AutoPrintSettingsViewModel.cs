/*
 * Keeps two editable lists of auto-print rules in step with JSON strings held by the settings
 * service. Package rules carry match criteria and order-text options, and hot folder rules carry a
 * folder path. Initialize loads both lists once. After that, every add, remove or card property
 * change is written straight back by the collection and property handlers, which also raise
 * RulesChanged. Each card picks its package from the enabled, named packages of the onsite
 * printing settings view model, and when those are saved every card's options are rebuilt and both
 * lists re-saved. Two flags mute saving while loading and mute per-list notifications while
 * refreshing.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using DalveTro.Interfaces;
using DalveTro.Models;

namespace DalveTro.ViewModels
{
    public partial class AutoPrintSettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Source of the package options offered on every card, and the view model shown in the
        /// package settings panel; its CloseRequested and PackagesSaved events are subscribed in
        /// the constructor.
        /// </summary>
        private readonly OnsitePrintingSettingsViewModel _onsitePrintingSettingsViewModel;
        private readonly IMessageBoxService _messageBoxService;
        private readonly Microsoft.Extensions.Logging.ILogger<AutoPrintSettingsViewModel> _logger;
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Set by Initialize after both lists load; ResetInitialization clears it so the next
        /// Initialize reloads from settings.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// True while a Load method rebuilds a list. Without it the Clear at the start of loading
        /// would trigger a save of the empty list, overwriting the stored JSON before it is read.
        /// </summary>
        private bool _isLoadingRules;
        /// <summary>
        /// True during RefreshPackageOptions: saves still write JSON but skip their own
        /// RulesChanged, so a single All notification replaces two per-list ones.
        /// </summary>
        private bool _isRefreshingPackageOptions;

        [ObservableProperty]
        private bool isPackageSettingsOpen;

        [ObservableProperty]
        private ViewModelBase? packageSettingsViewModel;

        /// <summary>
        /// Shared by every load and save: property names match case-insensitively on read, and
        /// output is compact.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            WriteIndented = false
        };

        public event Action? CloseRequested;
        /// <summary>
        /// Reports which list changed: PackageRules or HotFolderRules after an edit, All after
        /// package options are refreshed.
        /// </summary>
        public event Action<AutoPrintRulesChangeScope>? RulesChanged;

        /// <summary>
        /// Collection order is rule order; RuleNumber is position plus one, and saves write the
        /// list in this order.
        /// </summary>
        public ObservableCollection<AutoPrintRuleCardItem> PackageRules { get; } = new ObservableCollection<AutoPrintRuleCardItem>();

        public ObservableCollection<HotFolderRuleCardItem> HotFolderRules { get; } = new ObservableCollection<HotFolderRuleCardItem>();

        public AutoPrintSettingsViewModel(OnsitePrintingSettingsViewModel onsitePrintingSettingsViewModel, ISettingsService settingsService, IMessageBoxService messageBoxService, Microsoft.Extensions.Logging.ILogger<AutoPrintSettingsViewModel> logger)
        {
            _onsitePrintingSettingsViewModel = onsitePrintingSettingsViewModel;
            _settingsService = settingsService;
            _messageBoxService = messageBoxService;
            _logger = logger;
            _onsitePrintingSettingsViewModel.CloseRequested += OnPackageSettingsCloseRequested;
            _onsitePrintingSettingsViewModel.PackagesSaved += OnOnsitePackagesSaved;

            // Subscribed before any load, so each card added later, including loaded ones, gets
            // its PropertyChanged handler attached.
            PackageRules.CollectionChanged += PackageRules_CollectionChanged;
            HotFolderRules.CollectionChanged += HotFolderRules_CollectionChanged;
        }

        /// <summary>
        /// Only the first call loads; later calls return at once until ResetInitialization.
        /// </summary>
        public void Initialize()
        {
            if (_isInitialized)
            {
                return;
            }

            LoadPackageRules();
            LoadHotFolderRules();
            _isInitialized = true;
        }

        public void ResetInitialization()
        {
            _isInitialized = false;
        }

        [RelayCommand]
        private async Task AddPackageRule()
        {
            try
            {
                // Numbered Count + 1 so it follows the last card, with match type defaulting to
                // Contains. Adding it subscribes the card and saves before its package options are
                // filled in.
                var item = new AutoPrintRuleCardItem
                {
                    RuleNumber = PackageRules.Count + 1,
                    SelectedMatchType = MatchTypeEnumHelper.GetValuesWithDescriptions().FirstOrDefault(m => m.Value == MatchType.Contains)
                };
                PackageRules.Add(item);
                item.ReplacePackageOptions(BuildOnsitePackageOptions());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add an auto print package rule.");
                await _messageBoxService.ShowError("Auto Print Settings", "Unable to add the package rule.");
            }
        }

        [RelayCommand]
        private async Task DeletePackageRule(AutoPrintRuleCardItem? card)
        {
            try
            {
                // A null or absent card matches nothing, so nothing is removed or saved.
                // Renumbering closes the gap: deleting rule 2 of 3 makes the old rule 3 become
                // rule 2, and these RuleNumber changes are ignored by the property handler.
                PackageRules.Remove(card!);
                RenumberRules(PackageRules);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete an auto print package rule.");
                await _messageBoxService.ShowError("Auto Print Settings", "Unable to delete the package rule.");
            }
        }

        [RelayCommand]
        private async Task AddHotFolderRule()
        {
            try
            {
                // Same pattern as package rules: numbered after the last card, then given the
                // current package options.
                var item = new HotFolderRuleCardItem { RuleNumber = HotFolderRules.Count + 1 };
                HotFolderRules.Add(item);
                item.ReplacePackageOptions(BuildOnsitePackageOptions());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to add an auto print hot folder rule.");
                await _messageBoxService.ShowError("Auto Print Settings", "Unable to add the hot folder rule.");
            }
        }

        [RelayCommand]
        private async Task DeleteHotFolderRule(HotFolderRuleCardItem? card)
        {
            try
            {
                HotFolderRules.Remove(card!);
                RenumberRules(HotFolderRules);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to delete an auto print hot folder rule.");
                await _messageBoxService.ShowError("Auto Print Settings", "Unable to delete the hot folder rule.");
            }
        }

        private void LoadPackageRules()
        {
            // Options are built once and shared by every loaded card.
            var onsitePackageOptions = BuildOnsitePackageOptions();
            _isLoadingRules = true;
            try
            {
                PackageRules.Clear();
                // Blank JSON leaves the list empty; the finally block still clears the loading
                // flag.
                if (string.IsNullOrWhiteSpace(_settingsService.AutoPrintPackageRulesJson)) return;

                // A JSON literal null yields an empty list instead of a null reference.
                var savedRules = JsonSerializer.Deserialize<List<AutoPrintPackageRuleSetting>>(_settingsService.AutoPrintPackageRulesJson, _jsonOptions) ?? new List<AutoPrintPackageRuleSetting>();

                foreach (var saved in savedRules)
                {
                    var item = new AutoPrintRuleCardItem
                    {
                        IsGlossyFinishSource = saved.IsGlossyFinishSource,
                        IsTemplifiedSource = saved.IsTemplifiedSource,
                        MatchText = saved.MatchText,
                        OrderInfoOnTwoInchStrip = saved.OrderInfoOnTwoInchStrip ?? true
                    };
                    item.ApplyOrderTextSettings(saved.AddOrderNumberToPrint, saved.OrderTextFontSize, saved.OrderTextColorHex, saved.OrderTextPlacement);
                    item.ApplyOrderStripLayout(saved.OrderStripLayout);

                    // A saved match type not among the options falls back to the first option.
                    item.SelectedMatchType = item.MatchTypeOptions.FirstOrDefault(x => x.Value == saved.MatchType) ?? item.MatchTypeOptions.FirstOrDefault();

                    PackageRules.Add(item);
                    // Options must be filled before the package lookup below. A saved PackageId
                    // not among the enabled packages leaves the selection null, and the next save
                    // stores it as 0.
                    item.ReplacePackageOptions(onsitePackageOptions);
                    item.SelectedPrintToPackage = item.PrintToPackageOptions.FirstOrDefault(p => p.PackageId == saved.PackageId);
                }

                // Saved rules carry no number, so numbering comes from their order in the JSON.
                RenumberRules(PackageRules);
            }
            catch (Exception ex)
            {
                // On malformed JSON, cards added before the failure stay in the list unnumbered.
                Serilog.Log.Error(ex, "Error loading auto print package rules from settings.");
            }
            finally
            {
                _isLoadingRules = false;
            }
        }

        private void LoadHotFolderRules()
        {
            var onsitePackageOptions = BuildOnsitePackageOptions();
            _isLoadingRules = true;
            try
            {
                HotFolderRules.Clear();
                if (string.IsNullOrWhiteSpace(_settingsService.AutoPrintHotFolderRulesJson)) return;

                var savedRules = JsonSerializer.Deserialize<List<HotFolderAutoPrintRuleSetting>>(_settingsService.AutoPrintHotFolderRulesJson, _jsonOptions) ?? new List<HotFolderAutoPrintRuleSetting>();

                foreach (var saved in savedRules)
                {
                    // Folder path is set before the card is added.
                    var item = new HotFolderRuleCardItem { HotFolderPath = saved.HotFolderPath };

                    HotFolderRules.Add(item);
                    item.ReplacePackageOptions(onsitePackageOptions);

                    // A PackageId no longer offered leaves the selection null and is written back
                    // as 0.
                    item.SelectedPrintToPackage = item.PrintToPackageOptions.FirstOrDefault(p => p.PackageId == saved.PackageId);
                }

                RenumberRules(HotFolderRules);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error loading auto print hot folder rules from settings.");
            }
            finally
            {
                _isLoadingRules = false;
            }
        }

        private void SavePackageRules()
        {
            if (_isLoadingRules) return;
            try
            {
                // The whole list is rewritten on every change. Missing choices fall back to
                // defaults: package 0, match type Contains, strip layout Minimal.
                var settingsList = PackageRules.Select(r => new AutoPrintPackageRuleSetting
                {
                    PackageId = r.SelectedPrintToPackage?.PackageId ?? 0,
                    MatchType = r.SelectedMatchType?.Value ?? MatchType.Contains,
                    MatchText = r.MatchText,
                    IsGlossyFinishSource = r.IsGlossyFinishSource,
                    IsTemplifiedSource = r.IsTemplifiedSource,
                    OrderInfoOnTwoInchStrip = r.OrderInfoOnTwoInchStrip,
                    OrderStripLayout = r.SelectedOrderStripLayout?.Value ?? OrderStripLayout.Minimal,
                    AddOrderNumberToPrint = r.AddOrderNumberToPrint,
                    OrderTextFontSize = r.SelectedOrderTextFontSize,
                    OrderTextColorHex = r.SelectedOrderTextColor?.Hex,
                    OrderTextPlacement = r.SelectedOrderTextPlacement?.Value
                }).ToList();

                _settingsService.AutoPrintPackageRulesJson = JsonSerializer.Serialize(settingsList, _jsonOptions);
                if (!_isRefreshingPackageOptions)
                    RulesChanged?.Invoke(AutoPrintRulesChangeScope.PackageRules);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error saving auto print package rules to settings.");
            }
        }

        private void SaveHotFolderRules()
        {
            if (_isLoadingRules) return;
            try
            {
                // Hot folder rules store only the package and the folder path.
                var settingsList = HotFolderRules.Select(r => new HotFolderAutoPrintRuleSetting
                {
                    PackageId = r.SelectedPrintToPackage?.PackageId ?? 0,
                    HotFolderPath = r.HotFolderPath
                }).ToList();

                _settingsService.AutoPrintHotFolderRulesJson = JsonSerializer.Serialize(settingsList, _jsonOptions);
                if (!_isRefreshingPackageOptions)
                    RulesChanged?.Invoke(AutoPrintRulesChangeScope.HotFolderRules);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error saving auto print hot folder rules to settings.");
            }
        }

        /// <summary>
        /// Wires new cards to the property handler and unwires removed ones, then saves the list as
        /// it now stands.
        /// </summary>
        private void PackageRules_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (AutoPrintRuleCardItem item in e.NewItems)
                    item.PropertyChanged += PackageRule_PropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (AutoPrintRuleCardItem item in e.OldItems)
                    item.PropertyChanged -= PackageRule_PropertyChanged;
            }
            SavePackageRules();
        }

        private void PackageRule_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Rule numbers and derived display properties hold nothing to store, so changes to
            // them skip the save.
            if (e.PropertyName is "RuleNumber" or nameof(AutoPrintRuleCardItem.HasAnySource)
                or nameof(AutoPrintRuleCardItem.IsOrderInfoOnTwoInchStripVisible)
                or nameof(AutoPrintRuleCardItem.IsOrderStripLayoutEnabled)) return;
            SavePackageRules();
        }

        private void HotFolderRules_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (HotFolderRuleCardItem item in e.NewItems)
                    item.PropertyChanged += HotFolderRule_PropertyChanged;
            }
            if (e.OldItems != null)
            {
                foreach (HotFolderRuleCardItem item in e.OldItems)
                    item.PropertyChanged -= HotFolderRule_PropertyChanged;
            }
            SaveHotFolderRules();
        }

        private void HotFolderRule_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Rule numbers are not stored, so only other property changes save.
            if (e.PropertyName == "RuleNumber") return;
            SaveHotFolderRules();
        }

        /// <summary>
        /// Assigns 1, 2, 3 and so on in collection order. Only the two card types receive a number,
        /// though every item advances the counter.
        /// </summary>
        private static void RenumberRules<T>(ObservableCollection<T> rules) where T : class
        {
            int number = 1;
            foreach (T item in rules)
            {
                if (item is AutoPrintRuleCardItem packageRule) packageRule.RuleNumber = number;
                else if (item is HotFolderRuleCardItem folderRule) folderRule.RuleNumber = number;
                number++;
            }
        }

        private void OnOnsitePackagesSaved()
        {
            RefreshPackageOptions();
        }

        /// <summary>
        /// Rebuilds options on every card in both lists, then re-saves so any selection that
        /// changed in the new options is stored. The finally block clears the flag even if a card
        /// throws. In that case the exception skips the All event.
        /// </summary>
        private void RefreshPackageOptions()
        {
            var onsitePackageOptions = BuildOnsitePackageOptions();
            _isRefreshingPackageOptions = true;
            try
            {
                foreach (var rule in PackageRules)
                {
                    rule.ReplacePackageOptions(onsitePackageOptions);
                }
                foreach (var rule in HotFolderRules)
                {
                    rule.ReplacePackageOptions(onsitePackageOptions);
                }
                SavePackageRules();
                SaveHotFolderRules();
            }
            finally
            {
                _isRefreshingPackageOptions = false;
            }
            RulesChanged?.Invoke(AutoPrintRulesChangeScope.All);
        }

        private IReadOnlyList<PrintPagePackageConfigViewModel> BuildOnsitePackageOptions()
        {
            // Takes the six fixed package slots in order and keeps those that are non-null,
            // enabled and named. If slots 2 and 5 are disabled, the result holds slots 1, 3, 4 and
            // 6.
            return new[]
                {
                    _onsitePrintingSettingsViewModel.FirstPackage,
                    _onsitePrintingSettingsViewModel.SecondPackage,
                    _onsitePrintingSettingsViewModel.ThirdPackage,
                    _onsitePrintingSettingsViewModel.FourthPackage,
                    _onsitePrintingSettingsViewModel.FifthPackage,
                    _onsitePrintingSettingsViewModel.SixthPackage
                }
                .Where(p => p != null && p.IsEnabled && !string.IsNullOrWhiteSpace(p.PackageName))
                .ToList();
        }

        [RelayCommand]
        private async Task ShowQueue()
        {
            try
            {
                // Only raises CloseRequested; an exception from a subscriber is logged and shown
                // to the user.
                CloseRequested?.Invoke();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to close the Auto Print settings view.");
                await _messageBoxService.ShowError("Auto Print Settings", "Unable to close Auto Print settings.");
            }
        }

        [RelayCommand]
        private void OpenPackageSettings()
        {
            // Shows the shared onsite settings view model; OnPackageSettingsCloseRequested
            // reverses both steps when it raises CloseRequested.
            PackageSettingsViewModel = _onsitePrintingSettingsViewModel;
            IsPackageSettingsOpen = true;
        }

        private void OnPackageSettingsCloseRequested()
        {
            PackageSettingsViewModel = null;
            IsPackageSettingsOpen = false;
        }
    }
}
