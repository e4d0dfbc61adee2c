/*
 * Holds the state behind a tether capture screen: the chosen player source (local CSV, Google
 * Sheets or a main event), the loaded player list, an edit form mirroring the selected player,
 * photo-look selection and the preview of an already-shot photo. Most flags are observable fields
 * whose NotifyPropertyChangedFor attributes re-raise the computed properties that read them, so
 * bindings such as AnySheetSelected, IsSaveEnabled and IsWaitingForPhoto stay current without
 * manual calls. Editing flows in three steps: SetEditForm copies a player into the Edit* fields,
 * HasEditFormChanges compares them back, and CommitEditFormToPlayer writes them trimmed onto the
 * player. A preview load goes through StartPreviewLoad, which clears the preview UI, cancels the
 * previous load and hands DisplayPhotographedPlayerPreview a fresh key, request id and
 * cancellation token.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Services;
using Avalonia;
using Avalonia.Interactivity;
using Ursa.Controls;

namespace DalveTro.ViewModels
{
    public partial class TetherViewModel : ViewModelBase
    {
        private const int PlayerDataChunkSize = 1000;
        private const string DummySheetID = "dummy_sheet_id";

        private readonly Dictionary<string, Action> _settingsMap;

        private readonly GoogleSheetsClient _googleSheetsClient;

        private readonly CsvFileClient _csvFileClient;

        private readonly IPlayerPersistanceService _playerPersistanceService;
        private readonly ISettingsService _settingsService;
        private readonly ILogger<TetherViewModel> _logger;
        private readonly IMessageBoxService _messageBoxService;
        private readonly FileWatcherService _fileWatcherService;
        private readonly ImageProcessing.SkiaSharpConverter _skiaSharpConverter;
        private readonly TetherActivityLogService _tetherLogger;
        private readonly INotificationService _notificationService;
        private readonly CommunityToolkit.Mvvm.Messaging.IMessenger _messenger;
        private readonly ZapierClient _zapierClient;
        private readonly TemplifiedApiClient _templifiedApiClient;
        private readonly GFApiClient _gfApiClient;
        private readonly S3Helper _s3Helper;
        private readonly EventSelectionViewModel _eventSelectionViewModel;
        private readonly TetherPhotoUploadJobProcessor _uploadJobProcessor;
        private readonly DownloadClient _downloadClient;
        private readonly QrCodeService _qrCodeService;

        //Active image path for delete img
        private string? currentImagePath = "";
        [ObservableProperty]
        private bool isGoogleSignedIn = false;
        /// <summary>
        /// Feeds CurrentPairStatus, which reports Disconnected whenever this is false, whatever the
        /// web peer name holds.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CurrentPairStatus))]
        private bool isStationPaired;
        [ObservableProperty]
        private bool isChildPageOpen = false;
        [ObservableProperty]
        private ViewModelBase currentChildViewModel = null!;
        [ObservableProperty]
        private bool isExistingPhotographedInPreview = false;
        [ObservableProperty]
        private bool isExistingPhotoWarningOverlay = false;
        [ObservableProperty]
        private bool flattenPlayerList = false;
        [ObservableProperty]
        private bool isBusy = false;
        /// <summary>
        /// Both this flag and isLoadingPhoto drive the single busy overlay; when both are set, the
        /// loading text wins.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusyOverlayVisible))]
        [NotifyPropertyChangedFor(nameof(BusyOverlayText))]
        private bool isProcessingPhoto = false;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusyOverlayVisible))]
        [NotifyPropertyChangedFor(nameof(BusyOverlayText))]
        private bool isLoadingPhoto = false;
        private readonly string tetherTempFolder;
        private readonly Polly.ResiliencePipeline _retryPipeline;
        private bool isTeamChangeHandlerSuspended;
        private readonly ZaldeviaSignalRClient _zaldeviaSignalRClient;
        private bool _hasCheckedTemplifiedConfigThisRun;
        private CancellationTokenSource? _templifiedConfigCheckCts;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AnySheetSelected))]
        [NotifyPropertyChangedFor(nameof(HasLoadedPlayers))]
        private PickItem selectedGoogleSheet = null!;

        /// <summary>
        /// Decides which selection AnySheetSelected checks; any mode other than GoogleSheets or
        /// MainEvent falls to the local CSV file check.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AnySheetSelected))]
        [NotifyPropertyChangedFor(nameof(HasLoadedPlayers))]
        [NotifyPropertyChangedFor(nameof(IsLocalCsvSource))]
        [NotifyPropertyChangedFor(nameof(IsGoogleSheetsSource))]
        [NotifyPropertyChangedFor(nameof(IsMainEventSource))]
        private DataSourceMode selectedDataSourceMode = DataSourceMode.LocalCsv;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AnySheetSelected))]
        [NotifyPropertyChangedFor(nameof(HasLoadedPlayers))]
        private MainEvents selectedMainEventSource = null!;

        /// <summary>
        /// -1 means no look is chosen; CurrentPhotoLookName returns an empty string for any index
        /// outside the looks collection.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CurrentPhotoLookName))]
        private int currentPhotoLookIndex = -1;

        /// <summary>
        /// Written only through PlayerItemsCollection, whose setter moves the CollectionChanged
        /// subscription from the old collection to the new one.
        /// </summary>
        private ObservableCollection<PlayerItem> _playerItemsCollection;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAgeGroupSelected))]
        private string? selectedAgeGroup;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(EditTeamNameCommand))]
        private string? selectedTeam;

        [ObservableProperty]
        private string? editableTeamName;

        [ObservableProperty]
        private bool isEditingTeamName;

        //Set before items to see all
        private bool supressFilterDataGrid = false;

        [ObservableProperty]
        private bool isWatchingFiles = false;

        // Generic preview image that works for Google Sheets or CSV photos
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsWaitingForPhoto))]
        [NotifyPropertyChangedFor(nameof(IsWaitingForSlatePhoto))]
        private Bitmap? previewImageSource = null;

        [ObservableProperty]
        private bool isPhotoAcceptButtonEnabled = false;

        [ObservableProperty]
        private string? searchText;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(AnySheetSelected))]
        [NotifyPropertyChangedFor(nameof(HasLoadedPlayers))]
        private string? localCsvFile = null;

        [ObservableProperty]
        private string? selectedGoogleFolderId = null;

        /// <summary>
        /// A change here alters readiness for capture, so the waiting-for-photo and
        /// waiting-for-slate flags are re-raised with it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsAnyPlayerSelected))]
        [NotifyPropertyChangedFor(nameof(IsWaitingForPhoto))]
        [NotifyPropertyChangedFor(nameof(IsWaitingForSlatePhoto))]
        private PlayerItem? selectedPlayer;

        [ObservableProperty]
        private bool isPhotoAcceptError = false;

        [ObservableProperty]
        private string? photoAcceptErrorText;

        [ObservableProperty]
        private string? hotFolderPath;

        [ObservableProperty]
        private string? sortedDestinationPath;

        [ObservableProperty]
        private string? flattenedDestinationPath;

        [ObservableProperty]
        private string? fileNameExpression;

        [ObservableProperty]
        private string? webhookUrl;

        [ObservableProperty]
        private bool isWebhookUrlEnabled = false;

        [ObservableProperty]
        private bool isTemplifiedEnabled = false;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsTemplifiedConnectionReady))]
        [NotifyPropertyChangedFor(nameof(IsTemplifiedConnectionError))]
        [NotifyPropertyChangedFor(nameof(TemplifiedConnectionToolTip))]
        private TemplifiedConnectionStatus templifiedStatus = TemplifiedConnectionStatus.Disabled;

        [ObservableProperty]
        private bool isSlateRequiredAsFirstPhoto = true;

        [ObservableProperty]
        private bool isUploadToRawEventEnabled = false;

        /// <summary>
        /// Null until SetPlayersListUnfiltered runs; HasLoadedPlayers uses a property pattern so a
        /// null or empty list both count as not loaded.
        /// </summary>
        private List<PlayerItem> playersListUnfiltered = null!;

        /// <summary>
        /// Each Edit* field re-raises IsSaveEnabled, because saving depends on the form differing
        /// from SelectedPlayer and holding the required values.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private int editRowNumber;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string editLastName = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string editFirstName = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string editAgeGroup = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string editTeam = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string editJerseyNumber = string.Empty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsSaveEnabled))]
        private string editBarcode = string.Empty;

        [ObservableProperty]
        private int photoNumber;
        [ObservableProperty]
        private string? photographerNumber = string.Empty;
        [ObservableProperty]
        private bool isValidPhotographer = false;
        [ObservableProperty]
        private bool isSuccessfullVisible = false;
        [ObservableProperty]
        private bool isAutoAdvanceEnabled = false;
        [ObservableProperty]
        private int uploadQueueCount = 0;
        /// <summary>
        /// Any count above zero turns on HasPausedTetherJobs and, with it,
        /// HasTetherJobsNeedingAttention.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasPausedTetherJobs))]
        [NotifyPropertyChangedFor(nameof(HasTetherJobsNeedingAttention))]
        private int pausedTetherJobCount = 0;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasTetherJobsNeedingAttention))]
        private int pendingIntegrationFailureCount = 0;
        [ObservableProperty]
        private string? stationId;
        [ObservableProperty]
        private Bitmap? stationIdQrCode;
        [ObservableProperty]
        private string? stationDisplayName;

        private CancellationTokenSource? _selectedPlayerCts;
        private MainEvents? CurrentSheetMainEvent;
        /// <summary>
        /// Bumped with Interlocked.Increment for every preview load, so the first load gets 1, the
        /// next 2, and so on.
        /// </summary>
        private long _previewReqId;
        /// <summary>
        /// The (RowNumber, trimmed look name) pair of the preview most recently requested; set to
        /// null when there is no player or no look.
        /// </summary>
        private (int, string)? _currentPreviewKey;
        /// <summary>
        /// Token source for the current preview load; replaced on each load and cancelled and
        /// disposed before the replacement is created.
        /// </summary>
        private CancellationTokenSource? _previewCts;
        private bool _suppressNextLookPreviewLoad;

        /// <summary>
        /// A player counts as a slate when the trimmed last name equals "_SLATE" ignoring case, so
        /// " _slate " matches; a null player or null last name becomes an empty string and never
        /// matches.
        /// </summary>
        private static bool IsSlate(PlayerItem? p)
        {
            return string.Equals((p?.LastName ?? string.Empty).Trim(), "_SLATE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads and writes use Volatile and Interlocked so the flag can be set from any thread.
        /// </summary>
        public bool IsOnlineMode
        {
            get => Volatile.Read(ref isOnlineMode);
            set
            {
                // Exchange returns the previous value, so the change notification fires only on a
                // real transition; setting true twice raises it once, and OnUi raises it on the UI
                // thread.
                if (Interlocked.Exchange(ref isOnlineMode, value) != value)
                {
                    OnUi(() => OnPropertyChanged(nameof(IsOnlineMode)));
                }
            }
        }

        /// <summary>
        /// True when the selection for the active mode is present, for example a Google sheet
        /// picked while in GoogleSheets mode; selections kept for other modes are ignored.
        /// </summary>
        public bool AnySheetSelected => SelectedDataSourceMode switch
        {
            DataSourceMode.GoogleSheets => SelectedGoogleSheet != null,
            DataSourceMode.MainEvent => SelectedMainEventSource != null,
            _ => !string.IsNullOrEmpty(LocalCsvFile)
        };

        /// <summary>
        /// Needs both a selected source and at least one player; a source picked but not yet loaded
        /// still reads false.
        /// </summary>
        public bool HasLoadedPlayers => AnySheetSelected && playersListUnfiltered is { Count: > 0 };

        public bool IsLocalCsvSource => SelectedDataSourceMode == DataSourceMode.LocalCsv;
        public bool IsGoogleSheetsSource => SelectedDataSourceMode == DataSourceMode.GoogleSheets;
        public bool IsMainEventSource => SelectedDataSourceMode == DataSourceMode.MainEvent;

        public bool IsBusyOverlayVisible => IsProcessingPhoto || IsLoadingPhoto;

        /// <summary>
        /// Loading is checked first, so when a load and a processing step overlap the overlay shows
        /// "Loading photo...".
        /// </summary>
        public string BusyOverlayText
        {
            get
            {
                if (IsLoadingPhoto)
                {
                    return "Loading photo...";
                }
                if (IsProcessingPhoto)
                {
                    return "Processing photo...";
                }
                return string.Empty;
            }
        }

        public string CurrentPhotoLookName
        {
            get
            {
                // Guards a negative index, an index at or past Count, and a missing collection;
                // with three looks, index 3 returns an empty string instead of throwing.
                if (PhotoLooksCollection == null ||
                    PhotoLooksCollection.Count <= CurrentPhotoLookIndex ||
                    CurrentPhotoLookIndex < 0)
                {
                    return string.Empty;
                }
                return PhotoLooksCollection[CurrentPhotoLookIndex].PhotoLookName;
            }
        }

        public ObservableCollection<PlayerItem> PlayerItemsCollection
        {
            get => _playerItemsCollection;
            // The handler is detached from the old collection before the swap, so edits to a
            // discarded collection no longer recount the photo number.
            set
            {
                if (_playerItemsCollection != null)
                {
                    _playerItemsCollection.CollectionChanged -= PlayerItems_CollectionChanged;
                }

                SetProperty(ref _playerItemsCollection, value);

                if (_playerItemsCollection != null)
                {
                    _playerItemsCollection.CollectionChanged += PlayerItems_CollectionChanged;
                }

                // The photo number is recounted on every assignment, including when the same
                // collection is assigned again.
                UpdatePhotoNumberFromPhotographedCount();
            }
        }

        private void PlayerItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdatePhotoNumberFromPhotographedCount();
        }

        public bool IsAgeGroupSelected => !string.IsNullOrEmpty(SelectedAgeGroup);
        public bool IsTeamSelected => !string.IsNullOrEmpty(SelectedTeam);

        /// <summary>
        /// Ready means the selected player has first name, last name and jersey number, the form
        /// has no unsaved edits, and no preview is showing; the slate test then picks which of the
        /// two prompts applies.
        /// </summary>
        public bool IsWaitingForPhoto => IsSelectedPlayerReadyForPhoto() && !IsSlate(SelectedPlayer);
        public bool IsWaitingForSlatePhoto => IsSelectedPlayerReadyForPhoto() && IsSlate(SelectedPlayer);

        public bool IsTemplifiedConnectionReady => TemplifiedStatus == TemplifiedConnectionStatus.Ready;

        /// <summary>
        /// Checking, Untested and Disabled are neither ready nor an error, so none of the status
        /// indicators shows for them.
        /// </summary>
        public bool IsTemplifiedConnectionError =>
            TemplifiedStatus is TemplifiedConnectionStatus.NotReady or TemplifiedConnectionStatus.Failed;

        public string TemplifiedConnectionToolTip
        {
            get
            {
                // Any status not listed falls back to "Not tested"; the result is two lines, for
                // example "Status: Ready" then "Organization: Not available" when no organization
                // name is known.
                string status = TemplifiedStatus switch
                {
                    TemplifiedConnectionStatus.Disabled => "Disabled",
                    TemplifiedConnectionStatus.Untested => "Not tested",
                    TemplifiedConnectionStatus.Checking => "Checking",
                    TemplifiedConnectionStatus.Ready => "Ready",
                    TemplifiedConnectionStatus.NotReady => "Not ready",
                    TemplifiedConnectionStatus.Failed => "Connection failed",
                    _ => "Not tested"
                };
                string organization = string.IsNullOrWhiteSpace(TemplifiedOrganizationName)
                    ? "Not available"
                    : TemplifiedOrganizationName;
                return $"Status: {status}{Environment.NewLine}Organization: {organization}";
            }
        }

        //Generic property - that points to currently selected source(s)
        public string? SelectedSheetId
        {
            // Reads the Google sheet selection whatever the current data source mode is, giving
            // null when no sheet is picked.
            get => SelectedGoogleSheet?.Id;
        }
        public string? SelectedSheetName
        {
            get => SelectedGoogleSheet?.Name;
        }


        // Used for StatusBar - where we listen for Property Changed events
        public string? CurrentSourceName => _playerPersistanceService.CurrentDisplayName;

        // Used for controlling enabled state of Edit/Delete/Remove buttons
        public bool IsAnyPlayerSelected => (SelectedPlayer != null);


        /***
         * 
         * I/O for CSV data
         *
         */


        private void SetPlayersListUnfiltered(List<PlayerItem> players)
        {
            // Stores the list reference itself, so later changes to that list are seen by
            // HasLoadedPlayers on its next read.
            this.playersListUnfiltered = players;
            // Notify HasLoadedPlayers so controlling buttons update in right/left pane
            OnPropertyChanged(nameof(HasLoadedPlayers));
        }

        /// <summary>
        /// Called when the form changes; it re-raises every property derived from the Edit* fields
        /// and refreshes the save command's enabled state.
        /// </summary>
        private void OnEditFieldChanged()
        {
            OnPropertyChanged(nameof(HasUnsavedPlayerChanges));
            OnPropertyChanged(nameof(HasRequiredEditFields));
            OnPropertyChanged(nameof(IsSaveEnabled));
            OnPropertyChanged(nameof(IsWaitingForPhoto));
            OnPropertyChanged(nameof(IsWaitingForSlatePhoto));
            SaveSelectedPlayerChangesCommand.NotifyCanExecuteChanged();

            // A photo error is cleared only once the form matches the player again and the stored
            // player has all required fields, so an unsaved or incomplete record keeps the error
            // shown.
            if (!HasUnsavedPlayerChanges && HasRequiredPlayerFields(SelectedPlayer))
            {
                ResetPhotoError();
            }
        }

        public bool HasUnsavedPlayerChanges => SelectedPlayer != null && HasEditFormChanges();

        /// <summary>
        /// Checks the form values, not the stored player, so a user can fill in a missing jersey
        /// number and save.
        /// </summary>
        public bool HasRequiredEditFields =>
            SelectedPlayer != null && HasRequiredValues(EditFirstName, EditLastName, EditJerseyNumber);

        public bool IsSaveEnabled => CanSaveSelectedPlayerChanges();

        /// <summary>
        /// Saving needs a real difference from the player and all three required values; an
        /// unchanged form or a blank last name disables it.
        /// </summary>
        private bool CanSaveSelectedPlayerChanges()
        {
            return HasUnsavedPlayerChanges && HasRequiredEditFields;
        }

        private bool IsSelectedPlayerReadyForPhoto()
        {
            return HasRequiredPlayerFields(SelectedPlayer) && !HasUnsavedPlayerChanges && PreviewImageSource == null;
        }

        private static bool HasRequiredPlayerFields(PlayerItem? player)
        {
            return player != null && HasRequiredValues(player.FirstName, player.LastName, player.JerseyNumber);
        }

        private static bool HasRequiredValues(string? firstName, string? lastName, string? jerseyNumber)
        {
            return !string.IsNullOrWhiteSpace(firstName)
                && !string.IsNullOrWhiteSpace(lastName)
                && !string.IsNullOrWhiteSpace(jerseyNumber);
        }

        /// <summary>
        /// Lists the blank fields in a fixed order joined by commas; blank first name and jersey
        /// number give "first name, jersey number", and a complete player gives an empty string.
        /// </summary>
        private static string GetMissingRequiredPlayerFields(PlayerItem player)
        {
            List<string> missing = new List<string>(3);
            if (string.IsNullOrWhiteSpace(player.FirstName))
            {
                missing.Add("first name");
            }
            if (string.IsNullOrWhiteSpace(player.LastName))
            {
                missing.Add("last name");
            }
            if (string.IsNullOrWhiteSpace(player.JerseyNumber))
            {
                missing.Add("jersey number");
            }
            return string.Join(", ", missing);
        }

        private bool HasEditFormChanges()
        {
            PlayerItem? player = SelectedPlayer;
            if (player == null)
            {
                return false;
            }

            // Uses exact string comparison, so a form value with an added space or different case
            // counts as a change even though committing would trim it.
            return player.RowNumber != EditRowNumber
                || player.LastName != EditLastName
                || player.FirstName != EditFirstName
                || player.AgeGroup != EditAgeGroup
                || player.Team != EditTeam
                || player.JerseyNumber != EditJerseyNumber
                || player.Barcode != EditBarcode;
        }

        /// <summary>
        /// Each assignment goes through the generated setters and raises its own notifications.
        /// </summary>
        private void ClearEditForm()
        {
            EditRowNumber = 0;
            EditLastName = string.Empty;
            EditFirstName = string.Empty;
            EditAgeGroup = string.Empty;
            EditTeam = string.Empty;
            EditJerseyNumber = string.Empty;
            EditBarcode = string.Empty;
        }

        /// <summary>
        /// Copies every field, including RowNumber, so right after this HasEditFormChanges returns
        /// false.
        /// </summary>
        private void SetEditForm(PlayerItem p)
        {
            EditRowNumber = p.RowNumber;
            EditLastName = p.LastName;
            EditFirstName = p.FirstName;
            EditAgeGroup = p.AgeGroup;
            EditTeam = p.Team;
            EditJerseyNumber = p.JerseyNumber;
            EditBarcode = p.Barcode;
        }

        private void CommitEditFormToPlayer(PlayerItem? player)
        {
            if (player == null)
            {
                return;
            }

            // RowNumber is copied as is; the text fields are trimmed and null becomes an empty
            // string, so typing " Smith " stores "Smith".
            player.RowNumber = EditRowNumber;
            player.LastName = EditLastName?.Trim() ?? string.Empty;
            player.FirstName = EditFirstName?.Trim() ?? string.Empty;
            player.AgeGroup = EditAgeGroup?.Trim() ?? string.Empty;
            player.Team = EditTeam?.Trim() ?? string.Empty;
            player.JerseyNumber = EditJerseyNumber?.Trim() ?? string.Empty;
            player.Barcode = EditBarcode?.Trim() ?? string.Empty;
        }

        public bool HasPausedTetherJobs => PausedTetherJobCount > 0;

        /// <summary>
        /// Attention is needed when any job is paused or any integration failure is pending.
        /// </summary>
        public bool HasTetherJobsNeedingAttention => HasPausedTetherJobs || PendingIntegrationFailureCount > 0;

        public bool IsWebPeerConnected => !string.IsNullOrWhiteSpace(PairedWebClientName);

        /// <summary>
        /// With the station paired, a non-blank web client name gives WebPeerConnected and a blank
        /// one gives ServerOnly.
        /// </summary>
        public PairStatus CurrentPairStatus
        {
            get
            {
                if (!IsStationPaired)
                {
                    return PairStatus.Disconnected;
                }
                return IsWebPeerConnected ? PairStatus.WebPeerConnected : PairStatus.ServerOnly;
            }
        }

        private void ClearPreviewUi()
        {
            // An already-shot look held new captures back; they are let through again.
            if (IsExistingPhotographedInPreview) _fileWatcherService.ResumeNewFileNotification();
            // Clearing the image is what lets IsWaitingForPhoto become true again for a ready
            // player.
            PreviewImageSource = null;
            IsExistingPhotographedInPreview = false;
            IsPhotoAcceptButtonEnabled = false;
            IsSuccessfullVisible = false;
        }

        /// <summary>
        /// Cancel runs before Dispose so the running load sees the cancellation; the
        /// null-conditional calls make repeated calls harmless.
        /// </summary>
        private void CancelPreviewWork()
        {
            _previewCts?.Cancel();
            _previewCts?.Dispose();
            _previewCts = null;
        }

        private void StartPreviewLoad(PlayerItem? player, string? lookName)
        {
            // The preview UI is cleared before any check, so selecting a player with no look still
            // blanks the old preview.
            ClearPreviewUi();

            // With no player or a blank look name there is nothing to show, so the key is dropped
            // and any running load is cancelled.
            if (player == null || string.IsNullOrWhiteSpace(lookName))
            {
                _currentPreviewKey = null;
                CancelPreviewWork();
                return;
            }

            // Trimming first means "Look A " and "Look A" give the same preview key.
            lookName = lookName.Trim();
            (int, string) previewKey = (player.RowNumber, lookName);
            _currentPreviewKey = previewKey;

            // The earlier load is cancelled before the new token source exists, so only the newest
            // load runs with a live token.
            CancelPreviewWork();
            _previewCts = new CancellationTokenSource();
            // The id and key are taken after the new token is made, so all three passed on
            // describe the same request.
            long requestId = Interlocked.Increment(ref _previewReqId);

            DisplayPhotographedPlayerPreview(player, lookName, previewKey, requestId, _previewCts.Token);
        }
    }
}
