/*
 * Observable model of one upload job, stored with LiteDB under UploadJobId as its document id.
 * Runtime-only values such as the process handle, file list, ETA, speed and the computed display
 * strings are marked BsonIgnore and are not stored. Changes to the counters, status, event code
 * and storage mode raise change notifications for the derived display properties that read them,
 * so bound views refresh without extra calls. CreateNew gives a job a fresh id, a creation time
 * and a local-folder source.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DalveTro.Enums;
using LiteDB;

namespace DalveTro.Models;

public partial class UploadJob : ObservableObject
{
    private Guid uploadJobId;
    [ObservableProperty] private Guid sessionId;
    [ObservableProperty] private DateTime? createdOn;

    /// <summary>
    /// An event code of "All" together with NetworkShare storage marks an all-events network-share
    /// job, which changes the count, status and progress text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsSmbAllEventsJob),
        nameof(PhotoCountDisplay),
        nameof(JobStatusDisplay))]
    private string eventCode;

    [ObservableProperty] private string eventPath;
    [ObservableProperty] private int? eventID;
    [ObservableProperty] private string mainEventID;
    [ObservableProperty] private string mainEventCode;

    [ObservableProperty] private bool isActive;
    [ObservableProperty] private bool isStatusUpdated;

    [ObservableProperty] private DateTime? nextStatusRetryAtUtc;

    [ObservableProperty] private bool isColorCorrectEnable;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(Progress),
        nameof(JobStatusDisplay),
        nameof(IsProgressIndeterminate),
        nameof(PhotoCountDisplay))]
    private int totalImages;

    private int uploadedImages;

    /// <summary>
    /// Written by hand so every set also notifies Progress and PhotoCountDisplay, even when the
    /// value is unchanged.
    /// </summary>
    public int UploadedImages
    {
        get => uploadedImages;
        set
        {
            SetProperty(ref uploadedImages, value);
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(PhotoCountDisplay));
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ETADisplay),
        nameof(JobStatusDisplay),
        nameof(IsProgressIndeterminate),
        nameof(Progress))]
    private JobStatus jobStatus;

    [ObservableProperty] private UploadType uploadType;
    [ObservableProperty] private ControlStatus controlStatus;

    [ObservableProperty] private string sourceDirectory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(IsSmbAllEventsJob),
        nameof(PhotoCountDisplay),
        nameof(JobStatusDisplay))]
    private PhotoStorageMode sourceStorageMode;

    [ObservableProperty] private string destDirectory;
    [ObservableProperty] private string destHiResDirectory;
    [ObservableProperty] private bool isActionEnabled;

    /// <summary>
    /// Not stored, so after a reload only JobProcessId remains of the running process.
    /// </summary>
    [BsonIgnore] public object? JobProcess;

    [ObservableProperty] private int? jobProcessId;

    [ObservableProperty] private DateTime? processStartTime;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ETADisplay))]
    private DateTime? processEndTime;

    [property: BsonIgnore]
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ETADisplay))]
    private double? eta;

    [property: BsonIgnore]
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SpeedDisplay))]
    private double speedMbps;

    [BsonIgnore]
    public IList<string> FileList;

    [BsonIgnore]
    public double? Progress
    {
        get
        {
            // An all-events job may never learn its total, so completion reports full progress.
            // Otherwise 30 uploaded of 120 gives 0.25, and a total of zero or less gives null.
            if (IsSmbAllEventsJob && this.JobStatus == JobStatus.Completed)
                return 1;
            if (TotalImages > 0)
                return (double)UploadedImages / TotalImages;
            return null;
        }
    }

    [BsonIgnore]
    public string JobStatusDisplay
    {
        get
        {
            // The all-events check comes first, so such a job never shows "Preparing..." even
            // while its total is still zero.
            if (this.JobStatus == JobStatus.Started && IsSmbAllEventsJob)
                return "Uploading missing files.";
            if (this.JobStatus == JobStatus.Started && TotalImages <= 0)
                return "Preparing...";
            return this.JobStatus.ToString();
        }
    }

    [BsonIgnore]
    public bool IsProgressIndeterminate =>
        this.JobStatus == JobStatus.Started
        && TotalImages <= 0;

    [BsonIgnore]
    public bool IsSmbAllEventsJob => EventCode == "All" && SourceStorageMode == PhotoStorageMode.NetworkShare;

    [BsonIgnore]
    public string PhotoCountDisplay => IsSmbAllEventsJob
        ? $"{UploadedImages} files uploaded"
        : $"{UploadedImages} / {TotalImages}";

    [BsonIgnore]
    public string ETADisplay
    {
        get
        {
            if (this.JobStatus != JobStatus.Started)
                return "-";
            return FormatEta(Eta);
        }
    }

    /// <summary>
    /// The fraction is dropped before splitting into parts. 3725 gives "1h 2m 05s", 65 gives "1m
    /// 05s", 0.4 gives "0s", exactly 0 gives "00s", a negative value gives "-" and null gives an
    /// empty string.
    /// </summary>
    private static string FormatEta(double? seconds)
    {
        if (!seconds.HasValue) return string.Empty;
        if (seconds.Value < 1 && seconds.Value > 0) return "0s";
        if (seconds.Value < 0) return "-";

        int totalSec = (int)seconds.Value;
        int hours = totalSec / 3600;
        int minutes = (totalSec % 3600) / 60;
        int secs = totalSec % 60;

        if (hours > 0)
            return $"{hours}h {minutes}m {secs:D2}s";
        if (minutes > 0)
            return $"{minutes}m {secs:D2}s";
        return $"{secs:D2}s";
    }

    [BsonIgnore]
    public string SpeedDisplay
    {
        get
        {
            // A speed of exactly zero shows nothing rather than "0.00 Mbps".
            if (SpeedMbps != 0)
                return $"{SpeedMbps:F2} Mbps";
            return string.Empty;
        }
    }

    /// <summary>
    /// Converts a non-UTC time to UTC. Setting the property again re-enters this handler, but the
    /// new Kind is Utc, so it stops there. An Unspecified Kind is treated as local time.
    /// </summary>
    partial void OnNextStatusRetryAtUtcChanged(DateTime? value)
    {
        if (value.HasValue && value.Value.Kind != DateTimeKind.Utc)
            NextStatusRetryAtUtc = value.Value.ToUniversalTime();
    }

    public static UploadJob CreateNew()
    {
        return new UploadJob
        {
            UploadJobId = Guid.NewGuid(),
            IsActionEnabled = true,
            IsStatusUpdated = false,
            CreatedOn = DateTime.Now,
            SourceStorageMode = PhotoStorageMode.LocalFolder
        };
    }

    /// <summary>
    /// The LiteDB document key, so each job needs a distinct id. CreateNew supplies one with
    /// Guid.NewGuid.
    /// </summary>
    [BsonId]
    public Guid UploadJobId
    {
        get => uploadJobId;
        set => SetProperty(ref uploadJobId, value);
    }
}
