/*
 * Event-argument and record types that carry the state of the tether photo upload queue. They
 * report count changes, completed jobs, paused jobs with their error details, pending integration
 * failures, and whether a job was skipped. TetherQueueStateChangedEventArgs pairs a whole
 * TetherQueueSnapshot with the kind of change and the id of the affected job, if there is one.
 */
using DalveTro.Helpers;
using DalveTro.Models;

namespace DalveTro.Services;

public class JobQueueCountChangedEventArgs : EventArgs
{
    public int Count { get; }
    public JobQueueCountChangedEventArgs(int count) { Count = count; }
}

public class JobCompletedEventArgs : EventArgs
{
    public TetherPhotoUploadJob Job { get; }
    public JobCompletedEventArgs(TetherPhotoUploadJob job) { Job = job; }
}

/// <summary>
/// Records compare by value, so two paused-job entries with the same fields count as equal.
/// </summary>
public sealed record PausedTetherJobInfo(
    Guid JobId,
    JobType JobType,
    PhotoUploadJobStage Stage,
    ErrorKind ErrorKind,
    int? HttpStatusCode,
    string ErrorMessage,
    string PlayerName,
    string JerseyNumber,
    int PlayerRowNumber,
    int AttemptCount,
    DateTime PausedAt);

public sealed record PendingTetherIntegrationInfo(
    Guid JobId,
    PhotoUploadJobStage Stage,
    string PlayerName,
    string Integration,
    string ErrorMessage);

/// <summary>
/// A single snapshot carries the active count together with both failure lists, so one event gives
/// the full queue state.
/// </summary>
public sealed record TetherQueueSnapshot(
    int ActivePhotoJobCount,
    IReadOnlyList<PausedTetherJobInfo> PausedJobs,
    IReadOnlyList<PendingTetherIntegrationInfo> PendingIntegrationFailures);

public sealed class TetherQueueStateChangedEventArgs : EventArgs
{
    public TetherQueueStateChangedEventArgs(
        TetherQueueSnapshot snapshot,
        TetherQueueChangeKind changeKind,
        Guid? changedJobId)
    {
        Snapshot = snapshot;
        ChangeKind = changeKind;
        ChangedJobId = changedJobId;
    }

    public TetherQueueSnapshot Snapshot { get; }
    public TetherQueueChangeKind ChangeKind { get; }
    /// <summary>
    /// Nullable, so a change can be reported without naming a job.
    /// </summary>
    public Guid? ChangedJobId { get; }
}

/// <summary>
/// ErrorMessage is nullable and can stay null when Skipped is true.
/// </summary>
public sealed record SkipTetherJobResult(bool Skipped, string? ErrorMessage);
