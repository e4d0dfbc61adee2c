/*
 * Declares the bindable state of the tether view model: busy flags, data source choice, photo look
 * choice, sheet and team lists, the preview image, the selected player and accept-error text. Each
 * partial property gets its storage and body from the CommunityToolkit.Mvvm source generator,
 * which raises PropertyChanged when the value changes. The NotifyPropertyChangedFor attributes
 * chain extra notifications, so bindings re-read computed properties declared elsewhere in the
 * class whenever an input they depend on changes. The part holds no logic of its own.
 */
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using DalveTro.Enums;
using DalveTro.Models;
using CommunityToolkit.Mvvm.ComponentModel;


namespace DalveTro.ViewModels
{
    public partial class TetherViewModel : ViewModelBase
    {
        #region Observable Properties - Busy State
        /// <summary>
        /// Both busy flags raise IsBusyOverlayVisible and BusyOverlayText, so the overlay bindings
        /// refresh when either flag changes, even if the other stays set.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusyOverlayVisible))]
        [NotifyPropertyChangedFor(nameof(BusyOverlayText))]
        public partial bool IsProcessingPhoto { get; set; }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusyOverlayVisible))]
        [NotifyPropertyChangedFor(nameof(BusyOverlayText))]
        public partial bool IsLoadingPhoto { get; set; }
        #endregion

        #region Observable Properties - Data Source Selection
        /// <summary>
        /// The selected Google Sheet
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AnySheetSelected))]
        [NotifyPropertyChangedFor(nameof(HasLoadedPlayers))]
        public partial PickItem? SelectedGoogleSheet { get; set; }

        /// <summary>
        /// Current data source mode
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AnySheetSelected))]
        [NotifyPropertyChangedFor(nameof(HasLoadedPlayers))]
        [NotifyPropertyChangedFor(nameof(IsLocalCsvSource))]
        [NotifyPropertyChangedFor(nameof(IsGoogleSheetsSource))]
        [NotifyPropertyChangedFor(nameof(IsMainEventSource))]
        public partial DataSourceMode SelectedDataSourceMode { get; set; }

        /// <summary>
        /// Available main event sources
        /// </summary>
        [ObservableProperty]
        public partial ObservableCollection<MainEvents> MainEventsCollection { get; set; }

        /// <summary>
        /// Currently selected main event source
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AnySheetSelected))]
        [NotifyPropertyChangedFor(nameof(HasLoadedPlayers))]
        public partial MainEvents? SelectedMainEventSource { get; set; }
        #endregion

        #region Observable Properties - Photo Looks / Toggle
        [ObservableProperty]
        public partial ObservableCollection<PhotoLook> PhotoLooksCollection { get; set; }

        /// <summary>
        /// Changing the index also raises CurrentPhotoLookName, so a label bound to that name
        /// updates along with the index.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CurrentPhotoLookName))]
        public partial int CurrentPhotoLookIndex { get; set; }
        #endregion

        #region Observable Properties - Google Sheets
        [ObservableProperty]
        public partial ObservableCollection<PickItem> GoogleSheetsCollection { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<string> AgeGroupCollection { get; set; }

        [ObservableProperty]
        public partial ObservableCollection<string> TeamCollection { get; set; }

        /// <summary>
        /// Raises IsAgeGroupSelected so bindings that depend on whether an age group is chosen
        /// refresh on each change.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAgeGroupSelected))]
        public partial string SelectedAgeGroup { get; set; }

        /// <summary>
        /// NotifyCanExecuteChangedFor makes EditTeamNameCommand re-check whether it can run
        /// whenever the team selection changes, so a bound button enables or disables itself
        /// without a manual refresh.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditTeamNameCommand))]
        public partial string SelectedTeam { get; set; }

        [ObservableProperty]
        public partial string EditableTeamName { get; set; }

        [ObservableProperty]
        public partial bool IsEditingTeamName { get; set; }
        #endregion

        #region Observable Properties - Operation Modes
        /// <summary>
        /// Is the tether currently watching files for changes?
        /// </summary>
        [ObservableProperty]
        public partial bool IsWatchingFiles { get; set; }
        #endregion

        #region Observable Properties - UI State
        /// <summary>
        /// IsWaitingForPhoto and IsWaitingForSlatePhoto are raised both here and from
        /// SelectedPlayer, so the waiting state refreshes whichever of the two inputs changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWaitingForPhoto))]
        [NotifyPropertyChangedFor(nameof(IsWaitingForSlatePhoto))]
        public partial Bitmap PreviewImageSource { get; set; }

        [ObservableProperty]
        public partial bool IsPhotoAcceptButtonEnabled { get; set; }

        [ObservableProperty]
        public partial string SearchText { get; set; }

        /// <summary>
        /// The CSV path raises the same AnySheetSelected and HasLoadedPlayers notifications as the
        /// Google Sheet and main event selections, so setting any source refreshes those flags.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AnySheetSelected))]
        [NotifyPropertyChangedFor(nameof(HasLoadedPlayers))]
        public partial string LocalCsvFile { get; set; }

        [ObservableProperty]
        public partial string SelectedGoogleFolderId { get; set; }

        /// <summary>
        /// Besides the waiting flags, a new player selection raises IsAnyPlayerSelected for
        /// controls that need a chosen player.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAnyPlayerSelected))]
        [NotifyPropertyChangedFor(nameof(IsWaitingForPhoto))]
        [NotifyPropertyChangedFor(nameof(IsWaitingForSlatePhoto))]
        public partial PlayerItem SelectedPlayer { get; set; }

        /// <summary>
        /// Carries no dependent notifications; views bind to this flag and PhotoAcceptErrorText
        /// directly.
        /// </summary>
        [ObservableProperty]
        public partial bool IsPhotoAcceptError { get; set; }

        [ObservableProperty]
        public partial string PhotoAcceptErrorText { get; set; }

        [ObservableProperty]
        public partial string HotFolderPath { get; set; }
        #endregion
    }
}
