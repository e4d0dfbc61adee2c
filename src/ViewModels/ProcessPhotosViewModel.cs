/*
 * Turns the added folders and files into import items, and then into one processed event.
 * AddFolders and AddFiles scan paths off the UI thread and fill FilesAndFolderCollection, which
 * both CanProcess and GetAllPhotos read. Process first checks the typed event code and the storage
 * root. It then copies and renames each photo into the event folder and has the SkiaSharp
 * converter build its thumbnail and preview. When storage is a network share, it copies the event
 * folder over rclone. Last, it sends one or more UploadJob messages. EventCode drives the team
 * names and clears the reference lists, and IsBusy blocks a second run while one is in progress.
 */
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Enums;
using DalveTro.Utility;
using DalveTro.Helpers;
using DalveTro.ImageProcessing;
using DalveTro.Interfaces;
using DalveTro.Messages;
using DalveTro.Models;
using DalveTro.Rclone;
using Serilog;

namespace DalveTro.ViewModels;

/// <summary>
/// Process Photos: ingests the added folders and photo files into one event. Each photo is copied
/// to &lt;root&gt;/Events/&lt;tenant&gt;/&lt;main event&gt;/&lt;event&gt;/HiRes as
/// &lt;initials&gt;&lt;photographer&gt;_&lt;event&gt;_&lt;nnnn&gt;&lt;ext&gt; (numbers go on after those already there),
/// with its 300 px thumbnail in Thumbs and 1000 px preview in Preview; then the event is queued
/// on the Uploader (an <see cref="UploadJob"/> through the messenger). The root is the photo
/// storage folder, or the staging folder when photos are stored on a network share; then the
/// event folder is copied to the same path on the share, and the jobs upload from there.
/// </summary>
public partial class ProcessPhotosViewModel : ViewModelBase
{
    private readonly ISettingsService _settingsService;
    private readonly IMessageBoxService _messageBoxService;
    private readonly SkiaSharpConverter _skiaSharpConverter;
    private readonly IMessenger _messenger;
    /// <summary>
    /// Used only when the storage mode is NetworkShare, to copy the staged event folder to the
    /// share.
    /// </summary>
    private readonly SmbRcloneClient _smbRcloneClient;

    public EventSelectionViewModel EventSelectionVM { get; }

    /// <summary>The added folders and photo files, each path once.</summary>
    public ObservableCollection<ImportItem> FilesAndFolderCollection { get; } = [];

    /// <summary>The photos picked on the AI-tagging page as each team's references.</summary>
    public List<string> Team1ReferencePhotos { get; } = [];
    public List<string> Team2ReferencePhotos { get; } = [];

    [ObservableProperty] private bool isPageVisible;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProcessCommand))]
    private string? photoGrapherNo;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProcessCommand))]
    private string? ingestorInitials;

    [ObservableProperty] private string? eventCode;
    [ObservableProperty] private string? teamName1;
    [ObservableProperty] private string? teamName2;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ProcessCommand))]
    private bool isBusy;

    [ObservableProperty] private double progress;
    [ObservableProperty] private string? progressText;

    [ObservableProperty] private ViewModelBase? currentChildViewModel;
    [ObservableProperty] private bool isChildPageOpen;

    public bool IsAiTaggingEnabledClient => _settingsService.IsAiTagging;
    public bool IsLiteMember => Global.AppType == ZALDEVIAAppType.Lite;

    public ProcessPhotosViewModel(
        ISettingsService settingsService,
        IMessageBoxService messageBoxService,
        EventSelectionViewModel eventSelectionViewModel,
        SkiaSharpConverter skiaSharpConverter,
        IMessenger messenger,
        SmbRcloneClient smbRcloneClient)
    {
        _settingsService = settingsService;
        _messageBoxService = messageBoxService;
        _skiaSharpConverter = skiaSharpConverter;
        _messenger = messenger;
        _smbRcloneClient = smbRcloneClient;
        EventSelectionVM = eventSelectionViewModel;
        // Adding or removing items changes the Count > 0 condition of CanProcess, so the command
        // state is refreshed on every collection change, through OnUi.
        FilesAndFolderCollection.CollectionChanged += (_, _) => OnUi(() => ProcessCommand.NotifyCanExecuteChanged());
    }

    /// <summary>
    /// IsAiTaggingEnabledClient reads the settings service directly and raises no change event of
    /// its own, so it is re-announced each time the page appears to pick up settings changed
    /// elsewhere.
    /// </summary>
    public void OnAppearing() => OnPropertyChanged(nameof(IsAiTaggingEnabledClient));

    public void OnDisAppearing()
    {
    }

    /// <summary>Back to an empty page (log-out).</summary>
    public void Reset()
    {
        FilesAndFolderCollection.Clear();
        Team1ReferencePhotos.Clear();
        Team2ReferencePhotos.Clear();
        PhotoGrapherNo = null;
        IngestorInitials = null;
        // Setting EventCode to null runs OnEventCodeChanged, which also clears the team names and
        // reference lists.
        EventCode = null;
        CurrentChildViewModel = null;
        IsChildPageOpen = false;
    }

    /// <summary>The event of the typed code among the chosen main event's events, or null.</summary>
    private Event? SelectedEvent =>
        string.IsNullOrWhiteSpace(EventCode) ? null
            : EventSelectionVM.EventsCollection.FirstOrDefault(e => e.EventCode?.Trim() == EventCode.Trim());

    /// <summary>
    /// Runs after each change of EventCode; the team names follow the matching event and become
    /// null when the code matches none.
    /// </summary>
    partial void OnEventCodeChanged(string? value)
    {
        var selected = SelectedEvent;
        TeamName1 = selected?.TeamName1;
        TeamName2 = selected?.TeamName2;
        // References belong to the teams of one event.
        Team1ReferencePhotos.Clear();
        Team2ReferencePhotos.Clear();
        // EventCode has no NotifyCanExecuteChangedFor attribute, so the Process command is
        // refreshed here by hand.
        ProcessCommand.NotifyCanExecuteChanged();
    }

    public Task AddFolders(List<string> folders) => AddItems(folders, ItemType.Folder);

    public Task AddFiles(List<string> files) => AddItems(files, ItemType.File);

    private async Task AddItems(List<string> paths, ItemType type)
    {
        // Listing folders and summing file sizes runs on the thread pool; only the adding below
        // runs back on the caller's context. For example, a folder of 3 photos totalling 12 MB
        // gets an average of 4 MB, and an empty folder gets 0 rather than dividing by zero.
        var items = await Task.Run(() => paths.Select(path =>
        {
            var photos = type == ItemType.Folder ? DirectoryHelper.GetNonHiddenPhotos(path) : [new FileInfo(path)];
            var totalSize = photos.Sum(p => p.Length);
            return new ImportItem
            {
                Path = path,
                Type = type,
                ImageCount = photos.Count,
                TotalSize = totalSize,
                AverageImageSize = photos.Count == 0 ? 0 : (double)totalSize / photos.Count,
            };
        }).ToList());

        // Where is evaluated lazily, so each Contains check also sees the items added earlier in
        // this loop; a path repeated within one batch is added once, as ImportItemComparer judges
        // equality.
        foreach (var item in items.Where(i => !FilesAndFolderCollection.Contains(i, ImportItemComparer.Instance)))
            FilesAndFolderCollection.Add(item);
    }

    [RelayCommand]
    private void RemoveItem(ImportItem item) => FilesAndFolderCollection.Remove(item);

    /// <summary>Every photo to ingest: a folder's photos by name, in the order the items were added.</summary>
    public IList<string> GetAllPhotos() => FilesAndFolderCollection
        .SelectMany(item => item.Type == ItemType.Folder
            ? DirectoryHelper.GetNonHiddenPhotos(item.Path).Select(f => f.FullName).Order(StringComparer.OrdinalIgnoreCase)
            : (IEnumerable<string>)[item.Path])
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>
    /// Lite members need no photographer number. Others need at least four digits: "0123" passes,
    /// while "123" and "12a4" fail. Whether the event code names a real event is only checked when
    /// Process runs.
    /// </summary>
    private bool CanProcess() =>
        !IsBusy && FilesAndFolderCollection.Count > 0 && !string.IsNullOrWhiteSpace(IngestorInitials)
        && (IsLiteMember || (PhotoGrapherNo?.Length >= 4 && StringUtils.IsDigitsOnly(PhotoGrapherNo)))
        && !string.IsNullOrWhiteSpace(EventCode);

    [RelayCommand(CanExecute = nameof(CanProcess))]
    private async Task Process()
    {
        var selectedEvent = SelectedEvent;
        // Returning here, before IsBusy is set, leaves the page unchanged and puts the focus back
        // on the event code box.
        if (selectedEvent is null)
        {
            await _messageBoxService.ShowError("Event Not Found", $"Event {EventCode} is not an event of the selected main event.");
            _messenger.Send(new TextBoxFocusMessage(TextBoxType.Eventcode));
            return;
        }

        var storageMode = _settingsService.SelectedPhotoStorageMode;
        var onShare = storageMode == PhotoStorageMode.NetworkShare;
        // Photos for a share are first built locally under the staging folder; otherwise they go
        // straight into the storage folder.
        var root = onShare ? _settingsService.ProcessPhotoStagingFolder : _settingsService.PhotoStorageFolder;
        if (string.IsNullOrEmpty(root))
        {
            await _messageBoxService.ShowAlert("Settings Incomplete",
                (onShare ? "Process photo staging folder" : "Photo storage folder") + " is not set. Please go to settings to set the folder");
            return;
        }

        IsBusy = true;
        try
        {
            var mainEventCode = selectedEvent.MainEventCode;
            // eventPath uses forward slashes because it names the remote and share location, while
            // eventDir is the local path. A null TenantID becomes an empty path segment.
            var eventPath = $"Events/{Global.TenantID}/{mainEventCode}/{selectedEvent.EventCode}";
            var eventDir = Path.Combine(root, "Events", Global.TenantID ?? string.Empty, mainEventCode, selectedEvent.EventCode);
            var hiResDir = Path.Combine(eventDir, "HiRes");
            var thumbsDir = Path.Combine(eventDir, "Thumbs");
            var previewDir = Path.Combine(eventDir, "Preview");
            foreach (var dir in new[] { hiResDir, thumbsDir, previewDir }) Directory.CreateDirectory(dir);

            // Folders are listed again here, so the photos come from what is on disk now, not from
            // the counts taken when the items were added. A file added both alone and inside its
            // folder is processed once.
            var photos = GetAllPhotos();
            // For example, initials " ab ", photographer "0123" and event E1 give "AB0123_E1_"; a
            // Lite member with no number gives "AB_E1_".
            var prefix = $"{IngestorInitials!.Trim().ToUpperInvariant()}{PhotoGrapherNo?.Trim()}_{selectedEvent.EventCode}_";
            var next = NextPhotoNumber(hiResDir, selectedEvent.EventCode);
            var done = 0;
            foreach (var photo in photos)
            {
                ProgressText = $"Processing photo {done + 1} of {photos.Count}";
                // With next at 7, this gives "AB0123_E1_0007.jpg". The extension is lower-cased,
                // and numbers past 9999 simply grow wider.
                var name = $"{prefix}{next++:D4}{Path.GetExtension(photo).ToLowerInvariant()}";
                var hiRes = Path.Combine(hiResDir, name);
                // With overwrite off, a name that already exists throws. The catch below then
                // stops the run, and photos copied before it stay in place.
                File.Copy(photo, hiRes, overwrite: false);
                // The thumbnail and preview take the same file name as the hi-res copy and are
                // made from that copy, not from the source photo.
                await _skiaSharpConverter.CreateThumbnailAndPreviews(hiRes, Path.Combine(thumbsDir, name), Path.Combine(previewDir, name));
                // Progress is a fraction from 0 to 1 here; during the share copy it is set from
                // p.Percentage instead.
                Progress = (double)++done / photos.Count;
            }

            if (onShare)
            {
                ProgressText = "Copying the photos to the network share";
                // The whole local event folder is copied, including photos from earlier runs of
                // the same event.
                var copy = await _smbRcloneClient.CopyDirectoryAsync(
                    new SmbConnectionOptions(_settingsService.PhotoStorageServer, _settingsService.PhotoStorageShareName,
                        _settingsService.PhotoStorageShareFolder, _settingsService.PhotoStorageUsername, _settingsService.PhotoStoragePassword),
                    eventDir, eventPath, new Progress<SmbTransferProgress>(p => Progress = p.Percentage));
                if (!copy.IsSuccessful)
                {
                    await _messageBoxService.ShowError("Error", copy.SanitizedError);
                    // A failed copy queues nothing; the finally block still clears the busy state.
                    return;
                }
            }

            // A share job reads the event from its path on the share, as the Uploader lists it.
            QueueUpload(selectedEvent, onShare ? eventPath : eventDir, eventPath, done, storageMode);
            await _messageBoxService.ShowSuccess("Process Photos", $"{done} photos of event {selectedEvent.EventCode} processed and queued for upload.");

            // Clearing EventCode also clears the team names and references, and it disables the
            // command until a new code is typed.
            FilesAndFolderCollection.Clear();
            EventCode = null;
            _messenger.Send(new TextBoxFocusMessage(IsLiteMember ? TextBoxType.Eventcode : TextBoxType.Photographer));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Processing photos of event {Event} failed", selectedEvent.EventCode);
            await _messageBoxService.ShowError("Error", "Error processing photos: " + ex.Message);
        }
        finally
        {
            // Runs after success, failure and the early return on a failed copy alike, so the page
            // always becomes usable again.
            IsBusy = false;
            Progress = 0;
            ProgressText = null;
        }
    }

    /// <summary>One past the highest photo number already in the event's HiRes folder (1 when there is none).</summary>
    private static int NextPhotoNumber(string hiResDir, string eventCode)
    {
        // For event E1, "AB0123_E1_0012.JPG" yields 12; files of other events, or without a number
        // before the extension, do not match.
        var pattern = new Regex("_" + Regex.Escape(eventCode) + @"_(\d+)\.[^.]+$", RegexOptions.IgnoreCase);
        return Directory.EnumerateFiles(hiResDir)
            .Select(f => pattern.Match(Path.GetFileName(f)))
            .Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[1].Value))
            .DefaultIfEmpty(0)
            .Max() + 1;
    }

    /// <summary>
    /// Queues the event folder on the Uploader as the Uploader queues folders itself: one Both job
    /// for Lite members, otherwise a LowRes and a HiRes job as the queue settings ask.
    /// </summary>
    private void QueueUpload(Event selectedEvent, string source, string eventPath, int totalImages, PhotoStorageMode storageMode)
    {
        // Every job shares the event, path and source fields; only the upload type and the bucket
        // in DestDirectory differ between jobs.
        UploadJob NewJob(UploadType type)
        {
            var job = UploadJob.CreateNew();
            job.EventCode = selectedEvent.EventCode;
            job.EventPath = eventPath;
            job.EventID = selectedEvent.EventID;
            // Empty when the selection view model's selected item is not a MainEvents.
            job.MainEventID = (EventSelectionVM.SelectedItem as MainEvents)?.MainEventID ?? string.Empty;
            job.MainEventCode = selectedEvent.MainEventCode;
            job.IsActive = selectedEvent.Active;
            job.IsColorCorrectEnable = _settingsService.IsColorCorrect;
            job.TotalImages = totalImages;
            job.UploadType = type;
            job.JobStatus = JobStatus.Queued;
            job.ControlStatus = ControlStatus.Start;
            job.SourceDirectory = source;
            job.SourceStorageMode = storageMode;
            // HiRes jobs target the hi-res bucket, while LowRes and Both jobs target the low-res
            // bucket. DestHiResDirectory always points to the hi-res bucket.
            job.DestDirectory = $"gfevents:{(type == UploadType.HiRes ? Global.HiResAwsBucket : Global.LowResAwsBucket)}/{eventPath}/";
            job.DestHiResDirectory = $"gfevents:{Global.HiResAwsBucket}/{eventPath}/";
            return job;
        }

        // Lite members get a single Both job, whatever the queue settings say.
        if (IsLiteMember)
        {
            _messenger.Send(NewJob(UploadType.Both));
            return;
        }

        // Each queue setting adds its own job, so a non-Lite run can send two jobs, one, or none.
        if (_settingsService.IsQueueLowRes) _messenger.Send(NewJob(UploadType.LowRes));
        if (_settingsService.IsQueueHiRes) _messenger.Send(NewJob(UploadType.HiRes));
    }
}
