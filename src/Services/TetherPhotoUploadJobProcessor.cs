/*
 * Runs a persistent queue of tether jobs on one background loop. Initialize loads the stored jobs
 * that are not skipped, oldest first, and starts RunAsync. AddJobToQueue stores and appends a job,
 * then wakes the loop through a semaphore. The loop only ever looks at the head of the queue: a
 * paused head blocks everything, and a head with a not-before time makes the loop sleep until that
 * time or until it is signalled. ProcessJobAsync either saves player data or runs the photo
 * stages, skipping stages the job has already reached. Success deletes the job and its work files;
 * failure goes to HandleFailure, which requeues the job, delays a retry or pauses it. Queue
 * contents, delays and integration failures are shared under one lock, and every change raises an
 * event carrying a fresh snapshot.
 */
using DalveTro.Clients;
using DalveTro.Exceptions;
using DalveTro.Helpers;
using DalveTro.ImageProcessing;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Models.Templified;
using Microsoft.Extensions.Logging;

namespace DalveTro.Services;

/// <summary>
/// Works through the tether jobs in order, one at a time, in the background. Each job is stored
/// (<see cref="LiteDbClient{T}"/>) and moves through <see cref="PhotoUploadJobStage"/>, stored again
/// after every stage, so a restart resumes where it stopped. A network-type failure is retried;
/// a job that keeps failing, or fails for good, is paused and holds the queue until skipped. A
/// webhook or Templified failure moves the job to the back of the queue and is retried later.
/// </summary>
public class TetherPhotoUploadJobProcessor(
    LiteDbClient<TetherPhotoUploadJob> store,
    S3Helper s3Helper,
    SkiaSharpConverter skiaSharpConverter,
    ZapierClient zapierClient,
    TemplifiedApiClient templifiedApiClient,
    GFApiClient gfApiClient,
    IPlayerPersistanceService playerPersistanceService,
    ISettingsService settingsService,
    ILogger<TetherPhotoUploadJobProcessor> logger)
{
    /// <summary>
    /// Integration labels recorded against webhook-stage and Templified-stage failures and shown in
    /// the queue snapshot.
    /// </summary>
    private const string Webhook = "Webhook";
    private const string Templified = "Templified";
    /// <summary>The GF event status for "highres uploaded" (photos online).</summary>
    private const int EventStatusPhotosOnline = 2;

    /// <summary>
    /// Guards _queue, _notBefore, _integrationFailures and the _cts/_loop pair. Store writes and
    /// event raising happen outside it.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<TetherPhotoUploadJob> _queue = new();
    /// <summary>
    /// The earliest UTC time each delayed job may run again. HandleFailure sets it, and it is
    /// removed when the job completes.
    /// </summary>
    private readonly Dictionary<Guid, DateTime> _notBefore = new();
    /// <summary>
    /// Webhook or Templified failures per job. An entry is cleared when any later stage of that job
    /// completes, when the job completes, or when it is skipped.
    /// </summary>
    private readonly Dictionary<Guid, (PhotoUploadJobStage Stage, TetherIntegrationFailure Failure)> _integrationFailures = new();
    /// <summary>
    /// A counting semaphore that starts at zero. Releases made while the loop is busy are kept, so
    /// its next wait returns at once and the head is examined again.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private CancellationTokenSource? _cts;
    private Task? _loop;

    public event EventHandler<TetherQueueStateChangedEventArgs>? QueueStateChanged;
    public event EventHandler<JobCompletedEventArgs>? JobCompleted;

    /// <summary>
    /// Counts failures of the current stage only, since a finished stage resets AttemptCount.
    /// </summary>
    internal int MaxAttempts { get; set; } = 5;
    /// <summary>
    /// Requeued integration failures wait exactly this long; transient failures wait this times the
    /// attempt count.
    /// </summary>
    internal TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(10);
    internal string WorkFolder { get; set; } = Path.Combine(Global.BaseAppDataDir, "TetherTemp", "jobs");

    /// <summary>Loads the stored jobs (queued and paused) and starts the background loop.</summary>
    public void Initialize()
    {
        lock (_gate)
        {
            // A second call while a loop exists does nothing, so jobs are not loaded twice.
            if (_loop is not null) return;
            _queue.Clear();
            // Queued and paused jobs return in creation order, so a job paused before a restart
            // still blocks the queue afterwards.
            _queue.AddRange(store.GetAll().Where(j => j.State != TetherJobState.Skipped).OrderBy(j => j.CreatedAt));
            _cts = new CancellationTokenSource();
            // RunAsync receives the token now, so StopProcessing can still cancel this loop after
            // clearing _cts.
            _loop = Task.Run(() => RunAsync(_cts.Token));
        }

        RaiseQueueStateChanged(TetherQueueChangeKind.Initialized, null);
    }

    public void StopProcessing()
    {
        CancellationTokenSource? cts;
        lock (_gate)
        {
            cts = _cts;
            // Clearing _loop lets a later Initialize reload from the store and start a fresh loop;
            // the old loop ends when it sees the cancellation.
            _cts = null;
            _loop = null;
        }

        cts?.Cancel();
    }

    public void AddJobToQueue(TetherPhotoUploadJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        // The job is stored as Queued before the loop can see it, so a restart finds it even if
        // the loop never reached it.
        job.State = TetherJobState.Queued;
        store.Upsert(job);
        lock (_gate) _queue.Add(job);
        // Wakes a waiting loop. If the head is paused, the loop simply waits again.
        _signal.Release();
        RaiseQueueStateChanged(TetherQueueChangeKind.Enqueued, job.JobId);
    }

    public TetherQueueSnapshot GetQueueStateSnapshot()
    {
        lock (_gate)
        {
            // A paused job with no stored error kind or pause time shows Unknown and the current
            // time.
            var paused = _queue.Where(j => j.State == TetherJobState.Paused).Select(j => new PausedTetherJobInfo(
                j.JobId, j.JobType, j.Stage, j.LastErrorKind ?? ErrorKind.Unknown, j.LastHttpStatusCode, j.LastError ?? string.Empty,
                j.Player?.FullNameDisplay ?? string.Empty, j.Player?.JerseyNumber ?? string.Empty, j.Player?.RowNumber ?? 0,
                j.AttemptCount, j.PausedAt ?? DateTime.UtcNow)).ToList();
            var failures = _integrationFailures.Select(f => new PendingTetherIntegrationInfo(
                f.Key, f.Value.Stage, _queue.FirstOrDefault(j => j.JobId == f.Key)?.Player?.FullNameDisplay ?? string.Empty,
                f.Value.Failure.Integration, f.Value.Failure.Message)).ToList();
            // Counts queued photo jobs only; save-player jobs and paused jobs are left out.
            var active = _queue.Count(j => j.State == TetherJobState.Queued && j.JobType == JobType.ProcessPhoto);
            return new TetherQueueSnapshot(active, paused, failures);
        }
    }

    /// <summary>Drops a paused job from the queue (its files and the roster are left as they are).</summary>
    public Task<SkipTetherJobResult> SkipPausedJobAsync(Guid jobId)
    {
        TetherPhotoUploadJob? job;
        lock (_gate)
        {
            job = _queue.FirstOrDefault(j => j.JobId == jobId);
            if (job is null) return Task.FromResult(new SkipTetherJobResult(false, "The job is no longer in the queue."));
            if (job.State != TetherJobState.Paused) return Task.FromResult(new SkipTetherJobResult(false, "Only a paused job can be skipped."));
            // The Skipped state is stored rather than deleted, so Initialize's filter keeps the
            // job out after a restart.
            job.State = TetherJobState.Skipped;
            _queue.Remove(job);
            _integrationFailures.Remove(jobId);
        }

        store.Update(job);
        // Lets the loop move on to the job that is now at the head.
        _signal.Release();
        RaiseQueueStateChanged(TetherQueueChangeKind.Skipped, jobId);
        return Task.FromResult(new SkipTetherJobResult(true, null));
    }

    public Task RePostToZapierAsync(TetherPhotoUploadJob job, TimeSpan timeout) =>
        zapierClient.PostTetherPhotoAsync(job, timeout);

    public async Task RePostToTemplifiedAsync(TetherPhotoUploadJob job)
    {
        // Any answer other than Success becomes an exception, so the Templified stage fails and
        // HandleFailure requeues the job.
        if (await templifiedApiClient.PostFlowIngressAsync(job) != TemplifiedAckStatus.Success)
            throw new InvalidOperationException("Templified did not accept the photo.");
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TetherPhotoUploadJob? job;
            TimeSpan wait;
            lock (_gate)
            {
                // Only the head is considered, so jobs further back never start before it.
                job = _queue.FirstOrDefault();
                wait = Timeout.InfiniteTimeSpan;
                if (job is { State: TetherJobState.Paused })
                    job = null; // a paused job holds the queue until it is skipped
                else if (job is not null && _notBefore.TryGetValue(job.JobId, out var due) && due > DateTime.UtcNow)
                {
                    // For example, a head due in 4 s makes the loop wait up to 4 s on the
                    // semaphore, or less if an enqueue or skip signals it.
                    wait = due - DateTime.UtcNow;
                    job = null;
                }
            }

            try
            {
                if (job is null)
                {
                    // With an infinite wait, only a release or cancellation ends it.
                    await _signal.WaitAsync(wait, ct);
                    continue;
                }

                await ProcessJobAsync(job, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation ends the loop. Any other exception is logged and the head is tried
                // again.
                return;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Tether job loop error");
            }
        }
    }

    /// <summary>Runs the job's remaining stages; on failure records why and retries, requeues or pauses it.</summary>
    internal async Task ProcessJobAsync(TetherPhotoUploadJob job, CancellationToken ct)
    {
        try
        {
            // A save-player job is one step with no stages, so a failure repeats the whole save.
            if (job.JobType == JobType.SavePlayerData)
                await playerPersistanceService.SavePlayerAsync(job.Player, TimeSpan.FromSeconds(30), job.PersistanceContext);
            else
                await RunPhotoStagesAsync(job, ct);

            // Completed is set only on the object in memory; the stored record is deleted next.
            job.Stage = PhotoUploadJobStage.Completed;
            lock (_gate)
            {
                _queue.Remove(job);
                _notBefore.Remove(job.JobId);
                _integrationFailures.Remove(job.JobId);
            }

            store.Delete(job.JobId);
            CleanUp(job);
            logger.LogInformation("Tether job {JobId} ({JobType}) completed", job.JobId, job.JobType);
            JobCompleted?.Invoke(this, new JobCompletedEventArgs(job));
            RaiseQueueStateChanged(TetherQueueChangeKind.Completed, job.JobId);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of the loop's own token passes up. Any other cancellation, such as
            // a client timeout, counts as a failure.
            throw;
        }
        catch (Exception ex)
        {
            HandleFailure(job, ex);
        }
    }

    private async Task RunPhotoStagesAsync(TetherPhotoUploadJob job, CancellationToken ct)
    {
        // The temp copy is used while it exists, otherwise the sorted file. Its name goes into
        // every S3 key.
        var source = job.FileExistsInTemp ? job.TempFolderImagePath : job.SortedImagePath;
        // With no path at all the name falls back to "<JobId>.jpg", and Existing then fails the
        // first stage that needs the file.
        var fileName = Path.GetFileName(source ?? $"{job.JobId}.jpg");
        // Keys take the form tenant/mainEventCode/eventCode/…, using the global tenant when the
        // job has none; missing player codes leave empty segments.
        var keyPrefix = $"{job.TenantId ?? Global.TenantID}/{job.Player?.MainEventCode}/{job.Player?.EventCode}";
        // Work files are named by job id, so a job resumed after a restart finds the previews made
        // earlier, and CleanUp can find them too.
        var preview = Path.Combine(WorkFolder, $"{job.JobId}_preview.jpg");
        var thumb = Path.Combine(WorkFolder, $"{job.JobId}_thumb.jpg");

        if (job.IsUpload)
        {
            // Each stage runs only while job.Stage is below it, so these calls must follow the
            // order of PhotoUploadJobStage.
            await Stage(job, PhotoUploadJobStage.PreviewsGenerated, async () =>
            {
                Directory.CreateDirectory(WorkFolder);
                await skiaSharpConverter.CreateThumbnailAndPreviews(Existing(source), thumb, preview, ct);
            });
            await Stage(job, PhotoUploadJobStage.UploadedHiResToS3, async () =>
            {
                var key = $"{keyPrefix}/{fileName}";
                await s3Helper.UploadFileAsync(Global.HiResAwsBucket, key, Existing(source), ct);
                job.HiResKey = key;
                // The key and signed URL are stored with the job at this stage, so the
                // photo-status stage can use them after a restart.
                job.CurrentLookSignedUrl = await s3Helper.GeneratePreSignedURL(Global.HiResAwsBucket, key, TimeSpan.FromDays(7));
            });
            await Stage(job, PhotoUploadJobStage.UploadedPreviewToS3,
                () => s3Helper.UploadFileAsync(Global.LowResAwsBucket, $"{keyPrefix}/preview/{fileName}", Existing(preview), ct));
            await Stage(job, PhotoUploadJobStage.UploadedThumbnailToS3,
                () => s3Helper.UploadFileAsync(Global.LowResAwsBucket, $"{keyPrefix}/thumbs/{fileName}", Existing(thumb), ct));
            // The camera's file is usually deleted once the job is queued; it is sent only while it exists.
            await Stage(job, PhotoUploadJobStage.UploadedOriginalToS3, () => File.Exists(job.OriginalImagePath)
                ? s3Helper.UploadFileAsync(Global.HiResAwsBucket, $"{keyPrefix}/original/{fileName}", job.OriginalImagePath!, ct)
                : Task.CompletedTask);
        }

        // Settings are read when the job runs, so a change made while a job waits applies to it.
        if (settingsService.TetherIsWebHookUrlEnabled)
            await Stage(job, PhotoUploadJobStage.PostedToZapier, () => zapierClient.PostTetherPhotoAsync(job, TimeSpan.FromSeconds(30), ct));
        // The Templified and event-status steps apply only to upload jobs; the webhook and
        // photo-status steps can run for any photo job.
        if (settingsService.TetherIsTemplifiedEnabled && job.IsUpload)
            await Stage(job, PhotoUploadJobStage.PostedToTemplified, () => RePostToTemplifiedAsync(job));
        if (job.IsUpdateEvent && job.IsUpload)
            await Stage(job, PhotoUploadJobStage.UpdatedEventStatus, async () =>
            {
                var mainEvent = await gfApiClient.GetMainEvent(job.Player.MainEventCode);
                var gfEvent = await gfApiClient.GetEvent(mainEvent.MainEventID, job.Player.EventCode);
                // If no event is found, the status is left unchanged, but the stage still counts
                // as done.
                if (gfEvent is not null)
                    await gfApiClient.UpdateEventStatus(gfEvent.EventID.ToString(), true, EventStatusPhotosOnline);
            });
        // HiResKey and the signed URL come from the upload stage; when both are blank, the
        // persistence service removes the look's photo.
        if (job.IsUpdatePlayerPhotographed)
            await Stage(job, PhotoUploadJobStage.UpdatedPhotoStatus, () => playerPersistanceService.UpdatePhotographedStatusAsync(
                job.Player, job.PhotoLookName ?? string.Empty, job.HiResKey, job.CurrentLookSignedUrl, job.Player.PhotoFileName,
                job.PhotoSequence.ToString(), true, TimeSpan.FromSeconds(30), job.PersistanceContext));
    }

    /// <summary>Runs a stage not yet done, then stores the job at that stage.</summary>
    private async Task Stage(TetherPhotoUploadJob job, PhotoUploadJobStage stage, Func<Task> work)
    {
        // Relies on the enum's numeric order. Skipping stages already reached is what makes
        // resuming work.
        if (job.Stage >= stage) return;
        // Stage still holds the last finished stage, so RunningStage tells HandleFailure which
        // stage was running.
        job.RunningStage = stage;
        await work();
        job.RunningStage = null;
        job.Stage = stage;
        // A finished stage resets the count, so MaxAttempts limits the tries of one stage, not of
        // the whole job.
        job.AttemptCount = 0;
        lock (_gate) _integrationFailures.Remove(job.JobId);
        // Storing after each stage lets a restart skip finished work. A stop between the work and
        // this write repeats the stage.
        store.Upsert(job);
    }

    private void HandleFailure(TetherPhotoUploadJob job, Exception ex)
    {
        var classification = ErrorClassifier.Classify(ex);
        job.AttemptCount++;
        job.LastErrorKind = classification.Kind;
        job.LastHttpStatusCode = (int?)classification.StatusCode;
        // Webhook configuration errors keep their own message; other errors prefer the server's
        // message from the classification.
        job.LastError = ex is WebhookConfigurationException ? ex.Message : classification.ServerMessage ?? ex.Message;

        // Falls back to Stage when no stage was running, as for a save-player job.
        var failedStage = job.RunningStage ?? job.Stage;
        var integration = failedStage switch
        {
            PhotoUploadJobStage.PostedToZapier => Webhook,
            PhotoUploadJobStage.PostedToTemplified => Templified,
            _ => null,
        };
        TetherQueueChangeKind change;
        lock (_gate)
        {
            if (integration is not null)
            {
                // An outside integration's failure must not hold up the other photos.
                _integrationFailures[job.JobId] = (failedStage, new TetherIntegrationFailure(integration, job.LastError));
                // Moving the job to the back lets the jobs behind it run, and with the default
                // delay it returns no sooner than 10 s later. This branch never pauses a job,
                // however many attempts it has made.
                _queue.Remove(job);
                _queue.Add(job);
                _notBefore[job.JobId] = DateTime.UtcNow + RetryDelay;
                change = TetherQueueChangeKind.FailureChanged;
            }
            else if (IsTransient(classification.Kind) && job.AttemptCount < MaxAttempts)
            {
                // Delays grow linearly: with the defaults, attempts 1 to 4 wait 10, 20, 30 and 40
                // s, and the fifth failure pauses the job.
                _notBefore[job.JobId] = DateTime.UtcNow + RetryDelay * job.AttemptCount;
                change = TetherQueueChangeKind.FailureChanged;
            }
            else
            {
                // A non-transient error pauses the job at once; as head of the queue, it then
                // blocks the queue until SkipPausedJobAsync.
                job.State = TetherJobState.Paused;
                job.PausedAt = DateTime.UtcNow;
                change = TetherQueueChangeKind.Paused;
            }
        }

        logger.LogWarning(ex, "Tether job {JobId} failed after stage {Stage} ({Kind}, attempt {Attempt}): {Change}",
            job.JobId, job.Stage, classification.Kind, job.AttemptCount, change);
        // Attempt count, error details and pause state are stored, so a restart keeps them.
        store.Upsert(job);
        RaiseQueueStateChanged(change, job.JobId);
    }

    /// <summary>
    /// Any other kind pauses the job on its first failure, unless the failure happened in an
    /// integration stage.
    /// </summary>
    internal static bool IsTransient(ErrorKind kind) =>
        kind is ErrorKind.NetworkUnreachable or ErrorKind.Timeout or ErrorKind.ServerError or ErrorKind.RateLimited;

    private void CleanUp(TetherPhotoUploadJob job)
    {
        // Only the two work files and the temp copy are deleted; the sorted and original files are
        // left.
        foreach (var file in new[]
                 {
                     Path.Combine(WorkFolder, $"{job.JobId}_preview.jpg"), Path.Combine(WorkFolder, $"{job.JobId}_thumb.jpg"),
                     job.FileExistsInTemp ? job.TempFolderImagePath : null,
                 })
        {
            try
            {
                if (file is not null && File.Exists(file)) File.Delete(file);
            }
            catch (IOException ex)
            {
                // A file that cannot be deleted is logged and left, and the job still counts as
                // completed.
                logger.LogWarning(ex, "Could not delete {File}", file);
            }
        }
    }

    /// <summary>
    /// A missing file fails the stage before any upload starts.
    /// </summary>
    private static string Existing(string? path) =>
        path is not null && File.Exists(path) ? path : throw new FileNotFoundException("The photo file of the job is missing.", path);

    /// <summary>
    /// The snapshot is taken under the lock when the event is raised. Handlers run on the raising
    /// thread, which is often the background loop.
    /// </summary>
    private void RaiseQueueStateChanged(TetherQueueChangeKind kind, Guid? jobId) =>
        QueueStateChanged?.Invoke(this, new TetherQueueStateChangedEventArgs(GetQueueStateSnapshot(), kind, jobId));
}
