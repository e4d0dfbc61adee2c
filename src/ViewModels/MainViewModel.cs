/*
 * Drives the main shell after log-in: it builds the sidebar menu, maps a page name to one of the
 * injected page view models, and keeps two menu badges in step with messenger traffic. Picking a
 * menu item raises OnSelectedNavMenuItemChanged, which calls Navigate, and Navigate swaps
 * CurrentPageViewModel only when a Global flag allows the target page. Initialize must run after
 * log-in. It opens either the settings page, when a working folder is unset, or Process Photos.
 * SetTenant applies the tenant name and hides menu items the tenant may not use, and ResetAsync
 * clears the page and resets page state on logout.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Interfaces;
using DalveTro.Messages;
using DalveTro.Models;
using DalveTro.Services;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading.Tasks;



namespace DalveTro.ViewModels
{
    public partial class MainViewModel : ViewModelBase
    {
        #region Upload Status Components
        /// <summary>
        /// Completed badge values. They are also the starting look of the Uploader item and the
        /// fallback for any upload status not matched in OnUploadModuleMessageReceived.
        /// </summary>
        private const string completedIcon = "fas fa-circle-check";
        private const string completedColor = "#009A0F";
        private const string completedAnim = "None";
        private const string completedTooltip = "All Completed. Nothing to upload";
        #endregion

        private readonly IMessenger _messenger;
        /// <summary>
        /// Each page view model is one instance held for the shell's lifetime and handed out by
        /// Navigate, so a page keeps its state between switches.
        /// </summary>
        private readonly OnSitePrintingViewModel _onSitePrintingViewModel;
        private readonly ProcessPhotosViewModel _processPhotosViewModel;
        private readonly SettingsViewModel _settingsViewModel;
        private readonly UploaderViewModel _uploaderViewModel;
        private readonly GetOrderViewModel _getOrderViewModel;
        private readonly TeamPhotosViewModel _teamPhotosViewModel;
        private readonly SetLogoViewModel _setLogoViewModel;
        private readonly TetherViewModel _tetherViewModel;
        private readonly AutoPrintViewModel _autoPrintViewModel;
        private readonly ISettingsService _settingsService;
        private readonly IMessageBoxService _messageBoxService;


        /// <summary>
        /// Bound to the sidebar selection. The generated setter calls OnSelectedNavMenuItemChanged,
        /// which drives navigation.
        /// </summary>
        [ObservableProperty]
        private NavMenuItem? selectedNavMenuItem;

        /// <summary>
        /// The page shown in the content area. It is null after ResetAsync until Initialize or a
        /// navigation sets it again.
        /// </summary>
        [ObservableProperty]
        private ViewModelBase? currentPageViewModel;

        [ObservableProperty]
        private string appVersion;

        [ObservableProperty]
        private string partnerName;

        public ObservableCollection<NavMenuItem> NavMenuItems { get; }

        #region NavItems

        /// <summary>
        /// Unlike the other menu items, these are kept in fields so that CreateNavMenuItems and the
        /// message handlers share the same instances whose badges get updated.
        /// </summary>
        private NavMenuItem getOrdersNavMenuItem =  new NavMenuItem("Get Orders", nameof(GetOrderViewModel), "fas fa-file-arrow-down");

        /// <summary>
        /// The badge starts hidden. The constructor then sets its visibility, animation and tooltip
        /// from the auto-print view model's running state.
        /// </summary>
        private NavMenuItem autoPrintNavMenuItem =
            new NavMenuItem("Auto Print",
                            nameof(AutoPrintViewModel), "fas fa-print")
            {
                IsRightIconVisible = false,
                RightIcon = "fas fa-arrows-rotate",
                RightIconColor = completedColor,
                RightIconAnimation = completedAnim,
                RightIconTooltip = "Auto Print On"
            };




        private NavMenuItem uploaderNavMenuItem =
             new NavMenuItem("Uploader",
                             nameof(UploaderViewModel), "fas fa-upload")
             {
                 IsRightIconVisible = true,
                 RightIcon = completedIcon,
                 RightIconColor = completedColor,
                 RightIconAnimation = completedAnim,
                 RightIconTooltip = completedTooltip
             };



        /// <summary>
        /// The order here is the sidebar order. Each TargetPage is a view model's nameof, which
        /// Navigate and FindMenu match against. Settings has no entry in this list.
        /// </summary>
        private ObservableCollection<NavMenuItem> CreateNavMenuItems() =>
            new()
            {
                new NavMenuItem("Process Photos", nameof(ProcessPhotosViewModel), "fas fa-sd-card"),
                new NavMenuItem("On-Site Printing", nameof(OnSitePrintingViewModel), "fas fa-print"),
                getOrdersNavMenuItem,
                autoPrintNavMenuItem,
                new NavMenuItem("Team Photos", nameof(TeamPhotosViewModel), "fas fa-people-group"),
                uploaderNavMenuItem,
                new NavMenuItem("Set Logo", nameof(SetLogoViewModel), "fas fa-baseball"),
                new NavMenuItem("Tethering", nameof(TetherViewModel), "fas fa-camera")
            };



        #endregion

        [ObservableProperty]
        private bool isSidebarOpen = true;

        public MainViewModel(IMessenger messenger,
                            OnSitePrintingViewModel onSitePrintingViewModel,
                            ProcessPhotosViewModel processPhotosViewModel,
                            SettingsViewModel settingsViewModel,
                            UploaderViewModel uploaderViewModel,
                            GetOrderViewModel getOrderViewModel,
                            TeamPhotosViewModel teamPhotosViewModel,
                            SetLogoViewModel setLogoViewModel,
                            TetherViewModel tetherViewModel,
                            AutoPrintViewModel autoPrintViewModel,
                            ISettingsService settingsService,
                            IMessageBoxService messageBoxService)
        {
            // The collection must exist before Initialize or SetTenant search it.
            NavMenuItems = CreateNavMenuItems();




            _messenger = messenger;
            _onSitePrintingViewModel = onSitePrintingViewModel;
            _processPhotosViewModel = processPhotosViewModel;
            _settingsViewModel = settingsViewModel;
            _uploaderViewModel = uploaderViewModel;
            _getOrderViewModel = getOrderViewModel;
            _teamPhotosViewModel = teamPhotosViewModel;
            _setLogoViewModel = setLogoViewModel;
            _tetherViewModel = tetherViewModel;
            _autoPrintViewModel = autoPrintViewModel;
            _settingsService = settingsService;
            _messageBoxService = messageBoxService;
            // The handler gets the recipient as r and calls through it rather than capturing this.
            _messenger.Register<MainViewModel, UploadModuleMessage>(this, (r, m) => r.OnUploadModuleMessageReceived(m));
            _messenger.Register<MainViewModel, AutoPrintServiceStatusMessage>(this, (r, m) => r.OnAutoPrintServiceStatusMessageReceived(m));
            // A status message may not have arrived yet, so the Auto Print badge is set once from
            // the current running state.
            OnAutoPrintServiceStatusMessageReceived(
                new AutoPrintServiceStatusMessage(_autoPrintViewModel.IsAutoPrintRunning));            
            SetVersion();
        }





        private void SetVersion()
        {
            static string ToThree(Version? v) => $"{v.Major}.{v.Minor}.{(v.Build >= 0 ? v.Build : 0)}";

            try
            {
                AppVersion = "v" + ToThree(Global.AppVersion);
            }
            catch (Exception )
            {
                // A null Global.AppVersion makes ToThree throw on v.Major, and that exception
                // lands here.
                AppVersion = "v1.0.0";
            }
        }

        public async Task Initialize()
        {
            // On first run or with incomplete setup, default folders are filled in and saved, and
            // the user is sent to Settings to confirm them.
            if (IsSetupNeededInSettings())
            {
                // All three defaults go in one subfolder on the current user's desktop.
                var basePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

                _settingsViewModel.ProcessPhotoStagingFolder = Path.Combine(basePath,"ZALDEVIA-Folders","Staging");
                _settingsViewModel.PhotoStorageFolder = Path.Combine(basePath, "ZALDEVIA-Folders", "Storage");
                _settingsViewModel.GraphicsWorkspaceFolder = Path.Combine(basePath, "ZALDEVIA-Folders", "Workspace");

                // These defaults go straight to the settings service rather than through the
                // settings view model.
                if (Global.IsGalriRio)
                {
                    _settingsService.TetherWebHookUrl = "https://hooks.zapier.com/hooks/catch/YOUR_ACCOUNT_ID/YOUR_HOOK_ID/";
                    _settingsService.TetherIsWebHookUrlEnabled = true;
                }



                // The order is: save the defaults, show Settings, then await the alert on top of
                // that page.
                _settingsViewModel.SaveSettingsCore();
                Navigate(nameof(SettingsViewModel));

                await _messageBoxService.ShowAlert("Application Settings", "Confirm Destination Folders.");


            }
            else
            {
                // On a normal start, selecting the item also fires OnSelectedNavMenuItemChanged,
                // so Navigate runs too, and the page is then set directly. If no item matches, the
                // current page stays.
                var item = NavMenuItems.FirstOrDefault(x => x.TargetPage == nameof(ProcessPhotosViewModel));
                if (item is not null)
                {
                    SelectedNavMenuItem = item;
                    CurrentPageViewModel = _processPhotosViewModel;
                }


            }
        }


        private bool IsSetupNeededInSettings()
        {
            // One null or empty folder is enough. For example, staging and storage set but
            // workspace empty returns true.
            if (string.IsNullOrEmpty(_settingsService.ProcessPhotoStagingFolder) ||
                string.IsNullOrEmpty(_settingsService.PhotoStorageFolder) ||
                string.IsNullOrEmpty(_settingsService.GraphicsWorkspaceFolder))
            {
                return true;
            }
            return false;
        }

        #region ProgressBar ChildViewModel Handler
        

        private void OnUploadModuleMessageReceived(UploadModuleMessage? message)
        {
            // A null message is ignored.
            if (uploaderNavMenuItem is null || message is null)
                return;

            // The status picks the badge. Queued gives an amber pause icon, Uploading a spinning
            // red spinner, and Completed or any other value the green check mark.
            var (icon, color, anim, tooltip) = message.Status switch
            {
                UploadModuleStatus.Completed =>
                    (completedIcon, completedColor, completedAnim, completedTooltip),

                UploadModuleStatus.Queued =>
                    ("fas fa-circle-pause", "#F7B548", completedAnim, "Events need to be uploaded"),

                UploadModuleStatus.Uploading =>
                    ("fas fa-spinner", "#F7484B", "Spin", "Uploading...."),

                _ => (completedIcon, completedColor, completedAnim, completedTooltip)
            };

            // Each property is written only when it differs, so a repeated status leaves the menu
            // item untouched. The update is handed to OnUi at Render priority.
            OnUi(() =>
            {
                if (uploaderNavMenuItem.RightIcon != icon)
                    uploaderNavMenuItem.RightIcon = icon;

                if (uploaderNavMenuItem.RightIconColor != color)
                    uploaderNavMenuItem.RightIconColor = color;
                
                if (uploaderNavMenuItem.RightIconAnimation != anim)
                    uploaderNavMenuItem.RightIconAnimation = anim;

                if (uploaderNavMenuItem.RightIconTooltip != tooltip)
                    uploaderNavMenuItem.RightIconTooltip = tooltip;
            }, DispatcherPriority.Render);
        }


        private void OnAutoPrintServiceStatusMessageReceived(AutoPrintServiceStatusMessage? message)
        {
            if (autoPrintNavMenuItem is null || message is null)
                return;

            // All three properties follow IsRunning. True shows a spinning badge with "Auto Print
            // On". False hides the badge and sets "Auto Print Off".
            OnUi(() =>
            {
                autoPrintNavMenuItem.IsRightIconVisible = message.IsRunning;
                autoPrintNavMenuItem.RightIconAnimation =
                    message.IsRunning ? "Spin" : completedAnim;
                autoPrintNavMenuItem.RightIconTooltip =
                    message.IsRunning ? "Auto Print On" : "Auto Print Off";
            }, DispatcherPriority.Render);
        }





        #endregion


        /// <summary>
        /// typeof(TVm).Name equals the nameof used for TargetPage. First throws
        /// InvalidOperationException if no item matches, so TVm must be one of the pages in
        /// CreateNavMenuItems.
        /// </summary>
        private NavMenuItem FindMenu<TVm>() where TVm : ViewModelBase
           => NavMenuItems.First(x => x.TargetPage == typeof(TVm).Name);

        /// <summary>
        /// Runs when partner data changes. It refreshes the header name and which menu items show.
        /// </summary>
        public void SetTenant()
        {
            PartnerName = Global.TenantName;
            SetPageVisibility();
        }

        private void SetPageVisibility()
        {
            // Visibility only hides items. Navigate checks the same flags on its own, so a hidden
            // page can't be reached by name either. Process Photos and Uploader are never hidden
            // here.
            FindMenu<SetLogoViewModel>().IsVisible = Global.IsSetLogoPageAllowed;
            FindMenu<TetherViewModel>().IsVisible = Global.IsTetherPageAllowed;
            FindMenu<GetOrderViewModel>().IsVisible = Global.IsGetOrdersPageAllowed;
            FindMenu<AutoPrintViewModel>().IsVisible = Global.IsAutoPrintPageAllowed;
            FindMenu<TeamPhotosViewModel>().IsVisible = Global.IsTeamPhotosPageAllowed;
            FindMenu<OnSitePrintingViewModel>().IsVisible = Global.IsOnSitePrintingPageAllowed;
        }

        [RelayCommand]
        private void ToggleSidebar()
        {
            IsSidebarOpen = !IsSidebarOpen;
        }

        [RelayCommand]
        private void Navigate(string destination)
        {
            // Pages gated by a Global flag map to null when not allowed, and so does any unknown
            // name. For example, "TetherViewModel" with IsTetherPageAllowed false maps to null.
            var targetViewModel = destination switch
            {                
                nameof(OnSitePrintingViewModel) => Global.IsOnSitePrintingPageAllowed ? (ViewModelBase)_onSitePrintingViewModel : null,
                nameof(ProcessPhotosViewModel) => _processPhotosViewModel,
                nameof(SettingsViewModel) => _settingsViewModel,
                nameof(UploaderViewModel) => _uploaderViewModel,
                nameof(GetOrderViewModel) => Global.IsGetOrdersPageAllowed ? (ViewModelBase)_getOrderViewModel : null,
                nameof(TeamPhotosViewModel) => Global.IsTeamPhotosPageAllowed ? (ViewModelBase)_teamPhotosViewModel : null,
                nameof(SetLogoViewModel) => Global.IsSetLogoPageAllowed ? (ViewModelBase)_setLogoViewModel : null,
                nameof(TetherViewModel) => Global.IsTetherPageAllowed ? (ViewModelBase)_tetherViewModel : null,
                nameof(AutoPrintViewModel) => Global.IsAutoPrintPageAllowed ? (ViewModelBase)_autoPrintViewModel : null,
                _ => null
            };

            // A null target leaves the current page as is, and the same target is not assigned
            // again.
            if (targetViewModel is not null && CurrentPageViewModel != targetViewModel)
            {
                CurrentPageViewModel = targetViewModel;
            }
        }

        /// <summary>
        /// Generated hook for SelectedNavMenuItem. Clearing the selection does not navigate.
        /// </summary>
        partial void OnSelectedNavMenuItemChanged(NavMenuItem? value)
        {
            if (value is null) return;
            Navigate(value.TargetPage);
        }
        public async Task ResetAsync()
        {
            // The content area is emptied before the pages are reset, and the next Initialize
            // picks a page again.
            CurrentPageViewModel = null;

            _processPhotosViewModel.Reset();
            // Only Process Photos and Auto Print are reset here; the other pages keep their state.
            await _autoPrintViewModel.ResetAsync();

        }
    }
}
