using DalveTro.Helpers;
using LiteDB;

namespace DalveTro.Models;

/// <summary>
/// One accepted photo (or one player save) waiting for the background processor. Stored in the
/// tether job database, so a job survives a restart and resumes from <see cref="Stage"/>.
/// </summary>
public class TetherPhotoUploadJob
{
    static TetherPhotoUploadJob()
    {
        // LiteDB has no DateTimeOffset of its own (the job and PlayerItem.Updated carry them).
        BsonMapper.Global.RegisterType<DateTimeOffset>(
            value => new BsonValue(value.ToString("O")),
            bson => DateTimeOffset.Parse(bson.AsString, System.Globalization.CultureInfo.InvariantCulture));
    }

    [BsonId] public Guid JobId { get; set; } = Guid.NewGuid();
    public JobType JobType { get; set; }
    public PlayerItem Player { get; set; }
    public string? EventName { get; set; }
    public PlayerPersistanceContext? PersistanceContext { get; set; }

    public string? PhotographerNumber { get; set; }
    public string? TenantId { get; set; }
    public string? OriginalImagePath { get; set; }
    public string? SortedImagePath { get; set; }
    public string? TempFolderImagePath { get; set; }
    public bool FileExistsInTemp { get; set; }
    public bool IsUpload { get; set; }
    public bool IsUpdatePlayerPhotographed { get; set; }
    public bool IsUpdateEvent { get; set; }
    public DateTimeOffset CapturedAt { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
    public int PhotoSequence { get; set; }
    public int PhotoLookIndex { get; set; }
    public string? PhotoLookName { get; set; }

    /// <summary>The hi-res object key and its signed URL, once uploaded.</summary>
    public string? HiResKey { get; set; }
    public string? CurrentLookSignedUrl { get; set; }

    // Processing state.
    public PhotoUploadJobStage Stage { get; set; }
    public TetherJobState State { get; set; }
    public int AttemptCount { get; set; }
    public ErrorKind? LastErrorKind { get; set; }
    public int? LastHttpStatusCode { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime? PausedAt { get; set; }

    /// <summary>The stage being run now (not stored): tells which step a failure belongs to.</summary>
    [BsonIgnore] public PhotoUploadJobStage? RunningStage { get; set; }
}
