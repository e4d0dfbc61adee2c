using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Clients;
using DalveTro.Interfaces;
using DalveTro.Models;
using Serilog;

namespace DalveTro.ViewModels;

/// <summary>
/// Team Photos: copies one event's hi-res photos into the graphics workspace, either as they are
/// or with the background removed by remove.bg. A photo is read from the photo storage folder
/// (Events/&lt;tenant&gt;/&lt;main event&gt;/&lt;event&gt;/HiRes) and otherwise from the hi-res bucket
/// under the same key; "Cloud" priority hands remove.bg a signed link instead of the local file.
/// Output: GraphicsWorkspaceFolder/&lt;main event&gt;_MainEvent/&lt;event&gt;_TeamPhotos.
/// </summary>
public partial class TeamPhotosViewModel : ViewModelBase
{
    /// <summary>
    /// These exact strings are stored in settings as the chosen priority.
    /// </summary>
    public const string LocalPriority = "Local";
    public const string CloudPriority = "Cloud";

    private readonly ISettingsService _settingsService;
    private readonly IMessageBoxService _messageBoxService;
    private readonly S3Helper _s3Helper;
    private readonly IHttpClientFactory _httpClientFactory;
    private Event? _event;

    public EventSelectionViewModel EventSelectionVM { get; }

    [ObservableProperty] private bool isPageVisible;
    [ObservableProperty] private bool isUIResetState;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveBgCopyCommand), nameof(JustCopyCommand))]
    private bool isBusy;

    [ObservableProperty] private string? eventCode;
    [ObservableProperty] private string? eventCodeDisplay;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveBgCopyCommand), nameof(JustCopyCommand))]
    private bool isEventLoaded;

    [ObservableProperty] private bool isEventActive;
    [ObservableProperty] private string? eventStatus;
    [ObservableProperty] private string? ageGroup;
    [ObservableProperty] private string? teamName;

    [ObservableProperty] private double progress;
    [ObservableProperty] private string? progressText1;
    [ObservableProperty] private string? progressText2;

    /// <summary>remove.bg's output sizes.</summary>
    public ObservableCollection<PhotoSize> PhotoSizes { get; } =
    [
        new() { SizeName = "Auto", SizeDescription = "highest resolution available" },
        new() { SizeName = "Preview", SizeDescription = "up to 0.25 megapixels" },
        new() { SizeName = "Full", SizeDescription = "up to 36 megapixels" },
        new() { SizeName = "50MP", SizeDescription = "up to 50 megapixels" },
    ];

    [ObservableProperty] private PhotoSize selectedPhotoSize;
    [ObservableProperty] private string processPriority;
    [ObservableProperty] private bool isCropToSubject;
    [ObservableProperty] private bool isPrependEventNumber;

    public TeamPhotosViewModel(
        ISettingsService settingsService,
        IMessageBoxService messageBoxService,
        EventSelectionViewModel eventSelectionViewModel,
        S3Helper s3Helper,
        IHttpClientFactory httpClientFactory)
    {
        _settingsService = settingsService;
        _messageBoxService = messageBoxService;
        _s3Helper = s3Helper;
        _httpClientFactory = httpClientFactory;
        EventSelectionVM = eventSelectionViewModel;

        // The generated fields are set directly so that the changed handlers do not run during
        // construction and write the same values back to settings.
        selectedPhotoSize = PhotoSizes.FirstOrDefault(s => s.SizeName == settingsService.SelectedPhotoSizeTeamPhotos) ?? PhotoSizes[0];
        // Any stored value other than "Cloud", including none, falls back to Local.
        processPriority = settingsService.SelectedProcessPriorityTeamPhotos == CloudPriority ? CloudPriority : LocalPriority;
        isCropToSubject = settingsService.CropToSubjectTeamPhotos;
        isPrependEventNumber = settingsService.PrependEventNumberTeamPhotos;
    }

    public void OnAppearing()
    {
        // Removing the handler first keeps repeated OnAppearing calls from subscribing it twice.
        EventSelectionVM.PropertyChanged -= EventSelectionVM_PropertyChanged;
        EventSelectionVM.PropertyChanged += EventSelectionVM_PropertyChanged;
        LoadEvent();
    }

    public void OnDisAppearing() => EventSelectionVM.PropertyChanged -= EventSelectionVM_PropertyChanged;

    private void EventSelectionVM_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Another main event (or its events arriving) changes what the typed code means.
        if (e.PropertyName is nameof(EventSelectionViewModel.SelectedItem) or nameof(EventSelectionViewModel.EventsCollection))
            OnUi(LoadEvent);
    }

    partial void OnEventCodeChanged(string? value) => LoadEvent();
    /// <summary>
    /// A null size is stored as "Auto", the same default used when the photos are processed.
    /// </summary>
    partial void OnSelectedPhotoSizeChanged(PhotoSize value) => _settingsService.SelectedPhotoSizeTeamPhotos = value?.SizeName ?? "Auto";
    partial void OnProcessPriorityChanged(string value) => _settingsService.SelectedProcessPriorityTeamPhotos = value;
    partial void OnIsCropToSubjectChanged(bool value) => _settingsService.CropToSubjectTeamPhotos = value;
    partial void OnIsPrependEventNumberChanged(bool value) => _settingsService.PrependEventNumberTeamPhotos = value;

    /// <summary>Shows the event whose code is typed (3 or 4 digits) among the chosen main event's events.</summary>
    private void LoadEvent()
    {
        var code = EventCode?.Trim();
        // Only codes of 3 or 4 characters after trimming are looked up. Any other length clears
        // the loaded event, which disables both commands.
        _event = code is { Length: 3 or 4 }
            ? EventSelectionVM.EventsCollection.FirstOrDefault(e => e.EventCode?.Trim() == code)
            : null;

        AgeGroup = _event?.AgeGroup;
        TeamName = _event is null ? null
            : string.IsNullOrWhiteSpace(_event.TeamName2) ? _event.TeamName1 : $"{_event.TeamName1} vs {_event.TeamName2}";
        // The event's own status text wins when it is set. Otherwise the text comes from the
        // Active flag.
        EventStatus = _event is null ? null : string.IsNullOrWhiteSpace(_event.ZALDEVIAStatus) ? (_event.Active ? "Active" : "Inactive") : _event.ZALDEVIAStatus;
        IsEventActive = _event?.Active ?? false;
        IsEventLoaded = _event is not null;
        EventCodeDisplay = _event?.EventCode;
    }

    private bool CanCopy() => IsEventLoaded && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private Task RemoveBgCopy() => CopyTeamPhotos(removeBackground: true);

    [RelayCommand(CanExecute = nameof(CanCopy))]
    private Task JustCopy() => CopyTeamPhotos(removeBackground: false);

    private async Task CopyTeamPhotos(bool removeBackground)
    {
        if (_event is null) return;
        // This check comes before the try, so the typed code stays in place when the folder is not
        // set.
        if (string.IsNullOrEmpty(_settingsService.GraphicsWorkspaceFolder))
        {
            await _messageBoxService.ShowAlert("Settings Incomplete", "Graphics workspace folder is not set. Please go to settings to set the folder");
            return;
        }

        IsBusy = true;
        // False while a run is going, and set back to true in the finally block.
        IsUIResetState = false;
        var failed = 0;
        var done = 0;
        try
        {
            var mainEventCode = _event.MainEventCode;
            var eventCode = _event.EventCode;
            var keyFolder = $"Events/{Global.TenantID}/{mainEventCode}/{eventCode}/HiRes";
            // Null when no photo storage folder is set, which forces the bucket to be used.
            var localFolder = string.IsNullOrEmpty(_settingsService.PhotoStorageFolder) ? null
                : Path.Combine(_settingsService.PhotoStorageFolder, "Events", Global.TenantID ?? string.Empty, mainEventCode, eventCode, "HiRes");
            var outputFolder = Path.Combine(_settingsService.GraphicsWorkspaceFolder, $"{mainEventCode}_MainEvent", $"{eventCode}_TeamPhotos");
            Directory.CreateDirectory(outputFolder);

            // Local photos when the folder exists, otherwise the photos in the bucket.
            var useLocal = localFolder is not null && Directory.Exists(localFolder);
            // Local entries are full file paths, while bucket entries are keys. Each branch below
            // treats photo accordingly.
            IList<string> photos = useLocal
                ? Directory.GetFiles(localFolder!, "*.jpg").Concat(Directory.GetFiles(localFolder!, "*.jpeg")).Order().ToList()
                : await _s3Helper.SearchS3Bucket(Global.HiResAwsBucket, keyFolder, "*.jp*g");
            if (photos.Count == 0)
            {
                await _messageBoxService.ShowError("No Photos", $"No photos were found for event {eventCode}.");
                return;
            }

            // The client is disposed when the method leaves, after every photo has been handled.
            using var removeBg = new RemoveBGClient(_httpClientFactory, new Progress<string>(text => ProgressText1 = text));
            var sizeName = SelectedPhotoSize?.SizeName ?? "Auto";
            // For example, event "101" and "IMG_1.jpg" give "101_IMG_1.jpg". With the background
            // removed the result is "101_IMG_1.png".
            var prefix = IsPrependEventNumber ? eventCode + "_" : string.Empty;
            for (var i = 0; i < photos.Count; i++)
            {
                var photo = photos[i];
                var name = prefix + Path.GetFileName(photo);
                ProgressText2 = $"( Image {i + 1} of {photos.Count} )";
                // Set before the photo is handled, so it reaches 1 while the last photo is still
                // running.
                Progress = (double)(i + 1) / photos.Count;
                try
                {
                    if (!removeBackground)
                    {
                        ProgressText1 = useLocal ? "Copying from local drive..." : "Copying from cloud...";
                        var target = Path.Combine(outputFolder, name);
                        // Overwrite true means a second run replaces the earlier outputs of the
                        // same names.
                        if (useLocal) File.Copy(photo, target, true);
                        else await _s3Helper.DownloadAsync(target, Global.HiResAwsBucket, photo);
                    }
                    else
                    {
                        var target = Path.Combine(outputFolder, Path.ChangeExtension(name, ".png"));
                        // Local removal needs both local files and Local priority. Every other
                        // case sends remove.bg a signed link.
                        if (useLocal && ProcessPriority == LocalPriority)
                        {
                            ProgressText1 = "Removing background (local)...";
                            await removeBg.RemoveBackGroundLocalImage(photo, target, sizeName, IsCropToSubject);
                        }
                        else
                        {
                            ProgressText1 = "Removing background (cloud)...";
                            // For a local file the key is built from its name, so the bucket must
                            // hold it under the same name.
                            var key = useLocal ? $"{keyFolder}/{Path.GetFileName(photo)}" : photo;
                            // The link stays valid for one hour.
                            var url = await _s3Helper.GeneratePreSignedURL(Global.HiResAwsBucket, key, TimeSpan.FromHours(1));
                            await removeBg.RemoveBackGroundCloudUrl(url, target, sizeName, IsCropToSubject);
                        }
                    }
                    done++;
                }
                catch (Exception ex)
                {
                    // One failed photo does not stop the others; the count is shown at the end.
                    failed++;
                    Log.Error(ex, "Team photo {Photo} of event {Event} failed", photo, eventCode);
                }
            }

            if (failed == 0)
                await _messageBoxService.ShowSuccess("Team Photos", $"{done} photos copied.");
            else
                await _messageBoxService.ShowError("Team Photos", $"{done} photos copied, {failed} failed.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Team photos of event {Event} failed", _event?.EventCode);
            await _messageBoxService.ShowError("Error", "Team photos could not be copied.");
        }
        finally
        {
            IsBusy = false;
            Progress = 0;
            ProgressText1 = null;
            ProgressText2 = null;
            // Clearing the code runs LoadEvent, which unloads the event and disables both
            // commands. This also happens after the early return when no photos are found.
            EventCode = null;
            IsUIResetState = true;
        }
    }
}
