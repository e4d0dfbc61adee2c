/*
 * Runs a persisted queue of photo upload jobs, each executed by an RcloneProcess, and keeps the
 * observable JobsCollection, LiteDB and Global.UploadStatus in step. Jobs arrive by messenger or
 * from a full Events resync, are reloaded from LiteDB by InitializeAsync, and move between New,
 * Queued, Started, Paused, Failed and Completed through user commands and a one-second scheduler
 * loop that starts queued jobs within per-type limits. When rclone exits, the completion handler
 * reconciles the uploaded count against S3 and hands finished jobs to a status pass that posts
 * event status with retries and a persisted checkpoint. LiteDB writes take syncRoot; one static
 * semaphore serializes every job start, another every status synchronization.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Helpers;
using DalveTro.Interfaces;
using DalveTro.Messages;
using DalveTro.Models;
using DalveTro.Rclone;
using DalveTro.Services;
using Polly;
using Polly.Retry;
using Serilog;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using UploadCompletedEventArgs = DalveTro.Rclone.UploadCompletedEventArgs;


namespace DalveTro.ViewModels
{
    public partial class UploaderViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Marks failures whose message may be shown to the user as is; StartJob shows ex.Message
        /// only for this type and a fixed text for any other exception.
        /// </summary>
        private sealed class SmbUploadSourceException(string message) : Exception(message);

        /// <summary>
        /// Set by Dispose before the scheduler is stopped, so StartScheduler and
        /// StartInitialStatusSynchronization refuse new work while shutdown is running.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// Guards every LiteDB call in this class; the UI-side mutation is done first and the
        /// database write follows under this lock.
        /// </summary>
        private readonly Lock syncRoot = new();
        private readonly IMessageBoxService _messageBoxService;
        private readonly ISettingsService _settingsService;
        private readonly GFApiClient _gfapiClient;
        private readonly GFCorrectionApiClient _gfCorrectionApiClient;
        private readonly IMessenger _messenger;
        private readonly S3Helper _s3Helper;
        private readonly SmbRcloneClient _smbRcloneClient;
        private readonly LiteDbClient<UploadJob> _liteDbClient;
        /// <summary>
        /// Shared by event enabling, colour correction, the completion webhook and completion
        /// status posting, so all of them get the same retry policy.
        /// </summary>
        private readonly ResiliencePipeline _retryPipeline;
        private readonly ZapierClient _zapierClient;
        /// <summary>
        /// Non-null from StartScheduler until FinishSchedulerStopAsync clears it; while set,
        /// StartScheduler does nothing, which keeps at most one scheduler loop per instance.
        /// </summary>
        private CancellationTokenSource? _schedulerCts;
        private Task? _schedulerTask;
        /// <summary>
        /// The tick interval of the PeriodicTimer in RunSchedulerAsync; each tick starts a status
        /// pass and runs one upload tick.
        /// </summary>
        private readonly TimeSpan _schedulePeriod = TimeSpan.FromMilliseconds(1000);

        /// <summary>
        /// Bound list of all jobs the uploader knows about; the same UploadJob objects are
        /// persisted in LiteDB, so a change made here has to be followed by a LiteDB update to
        /// survive a restart.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<UploadJob> jobsCollection = [];

        /// <summary>
        /// Chooses the job model: Lite members run single combined jobs of type Both, others
        /// separate LowRes and HiRes jobs with separate concurrency limits.
        /// </summary>
        [ObservableProperty]
        private bool isLiteMember = false;


        /// <summary>
        /// Lock for the scheduler lifecycle fields below (_schedulerCts, _schedulerTask,
        /// _statusSyncTask, _initialStatusTasks, _schedulerStopTask, _schedulerStopping).
        /// </summary>
        private readonly object _schedulerLifecycle = new();
        /// <summary>
        /// Status tasks started from ProcessCompletedJob; they are kept here so StopScheduler can
        /// cancel and await them with the scheduler loop.
        /// </summary>
        private readonly HashSet<Task> _initialStatusTasks = new();
        /// <summary>
        /// Static, so it is shared by every instance; every StartJob call and the ProcessJob stop
        /// path run one at a time under it, including the scheduler tick and user commands.
        /// </summary>
        private static readonly SemaphoreSlim asyncLock = new(1, 1);
        /// <summary>
        /// Static lane for completion status posting: only one SynchronizeCompletedStatusAsync body
        /// runs at a time, whether started by the periodic pass or by a just-completed job.
        /// </summary>
        private static readonly SemaphoreSlim statusSemphore = new(1, 1);
        /// <summary>
        /// The current periodic status pass; StartStatusSynchronizationPass starts a new one only
        /// after this one has completed.
        /// </summary>
        private Task? _statusSyncTask;
        /// <summary>
        /// Shared by concurrent StopScheduler callers so cancellation and awaiting happen once per
        /// running scheduler.
        /// </summary>
        private Task? _schedulerStopTask;
        /// <summary>
        /// Set as soon as a stop begins so no new status work is started against a token that is
        /// about to be cancelled.
        /// </summary>
        private bool _schedulerStopping;

        /// <summary>
        /// Outcome of one completion status attempt: Skipped when nothing was posted (not due,
        /// cancelled or no longer current), Succeeded when posted and checkpointed, Failed when a
        /// retry time was recorded or the checkpoint could not be written.
        /// </summary>
        private enum StatusSyncResult
        {
            Skipped,
            Succeeded,
            Failed
        }

        /// <summary>
        /// Resolves the remaining clients from ServiceHelper, builds the retry pipeline, and
        /// subscribes to incoming UploadJob and partner-data messages; any exception here is logged
        /// rather than thrown to the caller.
        /// </summary>
        public UploaderViewModel(
            ISettingsService settingsService,
            IMessageBoxService messageBoxService,
            IMessenger messenger,
            DalveTro.Rclone.SmbRcloneClient smbRcloneClient
        )
        {
            try
            {
                // Starts from Completed so that UpdateUploadModuleStatusAndSendMessageAsync sends
                // a message only when the loaded jobs give a different status.
                Global.UploadStatus = UploadModuleStatus.Completed;
                _messageBoxService = messageBoxService;
                _settingsService = settingsService;
                _messenger = messenger;
                _gfapiClient = ServiceHelper.GetRequiredService<GFApiClient>();
                _gfCorrectionApiClient = ServiceHelper.GetRequiredService<GFCorrectionApiClient>();
                _s3Helper = ServiceHelper.GetRequiredService<S3Helper>();
                _smbRcloneClient = smbRcloneClient;
                _liteDbClient = ServiceHelper.GetRequiredService<LiteDbClient<UploadJob>>();
                _retryPipeline = CreateRetryPipeLine();
                _zapierClient = ServiceHelper.GetRequiredService<ZapierClient>();
                // Each UploadJob message is inserted into LiteDB and added to the list through
                // OnUploadJobReceived.
                _messenger?.Register<UploaderViewModel, UploadJob>(this, (r, m) =>
                {
                    OnUploadJobReceived(m);
                });

                _messenger?.Register<UploaderViewModel, PartnerDataUpdatedMessage>(this, (r, m) =>
                {
                    OnPartnerDataUpdatedMessageRecieved(m);
                });

                // Subscribed before any job is loaded, so every job added later gets its
                // PropertyChanged handler and the toolbar commands re-evaluate.
                JobsCollection.CollectionChanged += JobsCollection_CollectionChanged;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in UploaderViewModel constructor");
            }
        }
        /// <summary>
        /// Order matters: jobs are loaded first so the first status message reflects persisted
        /// jobs, and the scheduler starts last so its first tick sees the loaded list.
        /// </summary>
        public async Task InitializeAsync()
        {
            await LoadJobsFromDbAsync();
            await UpdateUploadModuleStatusAndSendMessageAsync();
            StartScheduler();
        }

        /// <summary>
        /// After a restart, jobs that were Started were turned into Paused by LoadJobsFromDbAsync,
        /// so this prompt offers to resume those as well as jobs the user paused; each accepted job
        /// goes through QueueJob, which persists the Queued state.
        /// </summary>
        public async Task CheckAndPromptPendingUploads()
        {
            var snapshot = await OnUiAsync(() => JobsCollection.ToList());
            var pausedJobs = snapshot
                .Where(job => job.JobStatus == JobStatus.Paused)
                .ToList();

            int pendingUploadsCount = pausedJobs.Count;
            if (pendingUploadsCount > 0)
            {
                bool result = await _messageBoxService.ShowConfirm("Pending Uploads", $"Uploader has {pendingUploadsCount} pending jobs. Would you like to resume uploading?", "Yes, Queue All", "No");
                if (result)
                {
                    foreach (var job in pausedJobs)
                        await QueueJob(job);
                }
            }
        }

        /// <summary>
        /// Re-reads Global.AppType on every partner-data update; the next scheduler tick then uses
        /// the combined or the regular tick accordingly.
        /// </summary>
        private void OnPartnerDataUpdatedMessageRecieved(PartnerDataUpdatedMessage message)
        {
            IsLiteMember = Global.AppType == ZALDEVIAAppType.Lite;
        }

        /// <summary>
        /// Runs on a pool thread until the token is cancelled; each tick first starts a status pass
        /// without awaiting it, then awaits the upload tick, so a slow upload tick does not delay
        /// status posting beyond the running pass.
        /// </summary>
        private async Task RunSchedulerAsync(CancellationToken token)
        {
            try
            {
                using var timer = new PeriodicTimer(_schedulePeriod);

                // If a tick takes longer than the period, PeriodicTimer returns at once for the
                // missed interval but does not queue several, so ticks never overlap.
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    StartStatusSynchronizationPass(token);
                    await StartUploadsTick(token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any exception other than cancellation ends the loop; the individual tick methods
                // catch their own errors, so this is reached only by failures outside them.
                Log.Error(ex, "Upload scheduler crashed; will stop.");
            }
        }


        /// <summary>
        /// Keeps job PropertyChanged subscriptions in step with the list so status changes of
        /// existing jobs also refresh toolbar command state.
        /// </summary>
        private void JobsCollection_CollectionChanged(object? s, NotifyCollectionChangedEventArgs e)
        {
            // Subscribe/unsubscribe for per-item status changes
            if (e.NewItems != null)
                foreach (UploadJob d in e.NewItems)
                    d.PropertyChanged += Job_PropertyChanged;

            if (e.OldItems != null)
                foreach (UploadJob d in e.OldItems)
                    d.PropertyChanged -= Job_PropertyChanged;

            // Runs for adds and removes, so deleting the last Completed job disables
            // DeleteAllCompletedJobs.
            RequeryAllToolbarCommands();
        }

        /// <summary>
        /// Only JobStatus and UploadType feed the CanExecute predicates; other property changes,
        /// such as progress updates several times a second, would otherwise requery the commands
        /// needlessly.
        /// </summary>
        private void Job_PropertyChanged(object? s, PropertyChangedEventArgs e)
        {
            // Only some things matter
            if (e.PropertyName == nameof(UploadJob.JobStatus) ||
                e.PropertyName == nameof(UploadJob.UploadType))
            {
                RequeryAllToolbarCommands();
            }
        }

        /// <summary>
        /// Raised through OnUi because CanDeleteAllCompletedJobs and CanPauseJobs return false when
        /// evaluated off the UI thread.
        /// </summary>
        private void RequeryAllToolbarCommands()
        {
            OnUi(() =>
            {
                // tell each command to re-evaluate CanExecute
                DeleteAllCompletedJobsCommand.NotifyCanExecuteChanged();
                PauseJobsCommand.NotifyCanExecuteChanged();
            });
        }

        /// <summary>
        /// Retries any exception up to 5 times after the first attempt, so 6 attempts in all, with
        /// a linearly growing base delay of 2 s per attempt (about 2, 4, 6, 8, 10 s) randomized by
        /// jitter.
        /// </summary>
        private static ResiliencePipeline CreateRetryPipeLine()
        {
            var retryOptions = new RetryStrategyOptions
            {
                ShouldHandle = new PredicateBuilder().Handle<Exception>(),
                BackoffType = DelayBackoffType.Linear,
                UseJitter = true,
                MaxRetryAttempts = 5,
                Delay = TimeSpan.FromSeconds(2),
                OnRetry = args =>
                {
                    Log.Debug("GfApi call retry attempt#:{AttemptNumber}", args.AttemptNumber);
                    return default;
                }
            };
            // A final failure after the last retry is rethrown to the caller of ExecuteAsync,
            // which decides whether the job fails, the webhook is only logged, or a status retry
            // is scheduled.
            return new ResiliencePipelineBuilder().AddRetry(retryOptions).Build();
        }

        /// <summary>
        /// Used to halt everything at once: queued jobs become Paused with a Resume control, and
        /// running jobs are paused and their rclone processes stopped; this method writes nothing
        /// to LiteDB itself.
        /// </summary>
        public async Task StopAllJobs()
        {
            Log.Debug("Stopping all jobs.");

            // The snapshot is taken once, so a job queued by the scheduler after this point is not
            // paused here.
            var snapshot = await OnUiAsync(() => JobsCollection.ToList());

            var jobsToKill = snapshot
                .Where(job => job.JobStatus == JobStatus.Started)
                .ToList();

            var jobsToPause = snapshot
                .Where(job => job.JobStatus == JobStatus.Queued)
                .ToList();

            // Pause the queued jobs (Uploader only fires the rclone process for the running job)
            if (jobsToPause.Count > 0)
            {
                // Queued jobs are paused before running ones are stopped so the scheduler cannot
                // start one of them in the gap.
                await OnUiAsync(() =>
                {
                    foreach (var job in jobsToPause)
                    {
                        job.JobStatus = JobStatus.Paused;
                        job.ControlStatus = ControlStatus.Resume;
                    }
                });
            }

            if (jobsToKill.Count > 0)
            {
                foreach (UploadJob? uploadJob in jobsToKill)
                {
                    try
                    {
                        // A Started job with no RcloneProcess attached is left as it is.
                        if (uploadJob?.JobProcess is RcloneProcess process)
                        {
                            // Set paused first so RcloneProcess_UploadCompleted() doesn't mark the job failed on exit.
                            await OnUiAsync(() =>
                            {
                                uploadJob.JobStatus = JobStatus.Paused;
                                uploadJob.ControlStatus = ControlStatus.Resume;

                            });

                            try
                            {
                                // Stops every rclone process of the job; one that has already
                                // exited is passed over.
                                process.Stop();
                            }
                            catch
                            {
                                // ignore kill failure if already exited
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error in StopAllJobs. " + ex.Message);
                    }

                }
            }
        }
        /// <summary>
        /// Picks the tick for the current membership and always finishes with a module status
        /// update, even after a logged error, so the global status follows starts and clean-ups
        /// from this tick.
        /// </summary>
        private async Task StartUploadsTick(CancellationToken token)
        {
            try
            {
                // IsLiteMember is read per tick, so a partner-data change takes effect on the next
                // tick.
                if (IsLiteMember)
                {
                    await StartCombinedJobTick(token);
                }
                else
                {
                    await StartRegularJobTick(token);
                }

            }
            catch (OperationCanceledException)
            {
                // stopping, do nothing
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in StartUploadsTick");
            }

            // Runs after the starts, so a job moved to Started in this tick gives Uploading right
            // away.
            await UpdateUploadModuleStatusAndSendMessageAsync();
        }

        /// <summary>
        /// Starts queued LowRes and HiRes jobs up to their separate settings limits, oldest
        /// CreatedOn first, and then removes old completed jobs; jobs of type Both are never
        /// started here.
        /// </summary>
        private async Task StartRegularJobTick(CancellationToken token)
        {
            List<UploadJob>? jobSnapshot = await OnUiAsync(() => JobsCollection.ToList());
            if (jobSnapshot != null)
            {

                // Counts and queued lists come from one snapshot; jobs started earlier in this
                // tick are not counted again, because the free slots were computed before any
                // start.
                List<UploadJob>? queuedJobs = jobSnapshot
                            .Where(job => job.JobStatus == JobStatus.Queued)
                            .ToList();

                // Example: MaxConcurrentHiResUploadJobs = 3 with 1 HiRes job Started gives
                // canStart = 2, so the two oldest queued HiRes jobs are started one after another.
                var activeHiResJobCount = jobSnapshot
                    .Count(job => job.JobStatus == JobStatus.Started && job.UploadType == UploadType.HiRes);

                var activeLowResJobCount = jobSnapshot
                                .Count(job => job.JobStatus == JobStatus.Started && job.UploadType == UploadType.LowRes);

                if (queuedJobs?.Count > 0)
                {
                    int maxHighResUploadsJobs = _settingsService.MaxConcurrentHiResUploadJobs;
                    int maxLowResUploadsJobs = _settingsService.MaxConcurrentLowResUploadJobs;

                    // A limit of 0 or below, or one already reached, starts nothing of that type.
                    if (maxHighResUploadsJobs > activeHiResJobCount)
                    {
                        int canStart = maxHighResUploadsJobs - activeHiResJobCount;

                        var jobsToStart = queuedJobs
                                .Where(job => job.UploadType == UploadType.HiRes)
                            .OrderBy(job => job.CreatedOn)
                            .Take(canStart);

                        foreach (var job in jobsToStart)
                        {
                            if (token.IsCancellationRequested) return;
                            // Starts are awaited one at a time under asyncLock; for a
                            // network-share job StartJob first lists and prepares the SMB source,
                            // so one slow start delays the rest of this tick.
                            await asyncLock.WaitAsync();
                            try
                            {
                                await StartJob(job);
                            }
                            finally
                            {
                                asyncLock.Release();
                            }
                        }

                    }

                    //Lowres
                    if (maxLowResUploadsJobs > activeLowResJobCount)
                    {
                        int canStart = maxLowResUploadsJobs - activeLowResJobCount;

                        var jobsToStart = queuedJobs
                                .Where(job => job.UploadType == UploadType.LowRes)
                                .OrderBy(job => job.CreatedOn)
                                .Take(canStart);

                        foreach (var job in jobsToStart)
                        {
                            if (token.IsCancellationRequested) return;
                            await asyncLock.WaitAsync();
                            try
                            {
                                await StartJob(job);
                            }
                            finally
                            {
                                asyncLock.Release();
                            }
                        }

                    }



                }
                // cleanup completed jobs
                if (jobSnapshot.Count > 0)
                {
                    // Clean-up runs on every tick with a non-empty list, whether or not anything
                    // was queued.
                    await RemoveOldCompletedJobsAsync(jobSnapshot);
                }
            }


        }

        /// <summary>
        /// Combined tick for Lite members: only queued Both jobs are considered, and their
        /// concurrency is bounded by the HiRes job limit.
        /// </summary>
        private async Task StartCombinedJobTick(CancellationToken token)
        {
            try
            {
                List<UploadJob>? jobSnapshot = await OnUiAsync(() => JobsCollection.ToList());
                if (jobSnapshot != null)
                {

                    // Sorted oldest first here, so Take below starts the earliest created jobs.
                    List<UploadJob>? queuedJobs = jobSnapshot
                        .Where(job => job.JobStatus == JobStatus.Queued && job.UploadType == UploadType.Both)
                        .OrderBy(job => job.CreatedOn)
                        .ToList();

                    int activeJobCount = jobSnapshot
                            .Count(job => job.JobStatus == JobStatus.Started && job.UploadType == UploadType.Both);




                    if (queuedJobs.Count > 0)
                    {
                        int maxHighResUploadsJobs = _settingsService.MaxConcurrentHiResUploadJobs;

                        if (maxHighResUploadsJobs > activeJobCount)
                        {
                            int canStart = maxHighResUploadsJobs - activeJobCount;

                            // Example: limit 2 with 1 Both job Started gives canStart = 1, so only
                            // the oldest queued Both job is started.
                            var jobsToStart = queuedJobs.Take(canStart);

                            foreach (var job in jobsToStart)
                            {
                                if (token.IsCancellationRequested) return;
                                // Unlike the regular tick, this wait observes the token, so a stop
                                // that cancels during the wait ends the tick through the
                                // OperationCanceledException handler.
                                await asyncLock.WaitAsync(token);
                                try
                                {
                                    await StartJob(job);
                                }
                                finally
                                {
                                    asyncLock.Release();
                                }
                            }
                        }
                    }

                    // cleanup completed jobs
                    if (jobSnapshot.Count > 0)
                    {
                        await RemoveOldCompletedJobsAsync(jobSnapshot);
                    }

                }
            }
            catch (OperationCanceledException)
            {
                //Stopping, do nothing
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in StartCombinedJobTick");
            }

        }

        /// <summary>
        /// Removes Completed jobs whose ProcessEndTime is more than 48 hours in the past, deleting
        /// each from LiteDB and then from the list.
        /// </summary>
        private async Task RemoveOldCompletedJobsAsync(List<UploadJob>? jobSnapshot)
        {
            try
            {
                if (jobSnapshot == null || jobSnapshot.Count == 0) return;

                // Local time, matching the DateTime.Now stamps written to ProcessEndTime; a job
                // ending Monday 10:00 is removed by the first tick after Wednesday 10:00.
                DateTime thresholdTime = DateTime.Now.AddHours(-48);

                // A completed job is removed only when its count is full (UploadedImages equal to
                // TotalImages) or it is an SMB all-events job; a short count keeps the job
                // visible, and a job with no or MinValue end time is never removed.
                var completedJobsToRemove = jobSnapshot.Where(job =>
                job.JobStatus == JobStatus.Completed &&
                (job.IsSmbAllEventsJob || job.UploadedImages == job.TotalImages) &&
                job.ProcessEndTime.HasValue &&
                job.ProcessEndTime.Value != DateTime.MinValue &&
                job.ProcessEndTime.Value < thresholdTime
                ).ToList();
                if (completedJobsToRemove.Count > 0)
                {
                    foreach (var job in completedJobsToRemove)
                    {
                        // The database record goes first; if removing from the list then fails,
                        // the catch below logs and the job stays visible until the next load.
                        lock (syncRoot) _liteDbClient.Delete(job.UploadJobId);

                        await OnUiAsync(() => JobsCollection.Remove(job));
                        Log.Debug($"Deleted UploadJobId {job.UploadJobId.ToString()} EventCode : {job.MainEventCode} Completed on: {job.ProcessEndTime}");
                    }
                }
            }
            catch (Exception ex) { Log.Error(ex, "Error deleting completed"); }
        }

        /// <summary>
        /// Rebuilds the list from LiteDB, repairing records so that no loaded job claims a running
        /// process.
        /// </summary>
        private async Task LoadJobsFromDbAsync()
        {
            try
            {
                // Cleared first so a second call does not add every job twice.
                await OnUiAsync(() => JobsCollection.Clear());

                var allUploadJobs = _liteDbClient.GetAll();
                foreach (var uploadJob in allUploadJobs)
                {
                    var changed = false;

                    // Older network-share records may hold a full or backslash path; the stored
                    // value is reduced to the Events/... form that CreateFileListAsync and
                    // PrepareUploadJobSourceAsync expect.
                    if (uploadJob.SourceStorageMode == Enums.PhotoStorageMode.NetworkShare)
                    {
                        var normalizedSource = NormalizeSmbJobSourceDirectory(uploadJob.SourceDirectory);
                        if (!string.Equals(uploadJob.SourceDirectory, normalizedSource, StringComparison.Ordinal))
                        {
                            uploadJob.SourceDirectory = normalizedSource;
                            changed = true;
                        }
                    }

                    // Failed keeps its status but gets the Resume control so the user can restart
                    // it from the row.
                    if (uploadJob.JobStatus == JobStatus.Failed)
                    {
                        uploadJob.ControlStatus = ControlStatus.Resume;
                        changed = true;
                    }
                    else if (uploadJob.JobStatus == JobStatus.Started)
                    {
                        // No rclone process survives a restart, so a job saved as Started is shown
                        // as Paused with Resume; CheckAndPromptPendingUploads then offers to queue
                        // it.
                        uploadJob.JobStatus = JobStatus.Paused;
                        uploadJob.ControlStatus = ControlStatus.Resume;
                        changed = true;
                    }

                    if (changed)
                    {
                        lock (syncRoot)
                        {
                            _liteDbClient.Update(uploadJob);
                        }

                    }

                    AddtoCollection(uploadJob);
                }



            }
            catch (Exception ex) { Log.Error(ex, "Error loading jobs from liteDb"); }
        }
        /// <summary>
        /// A null message is ignored; otherwise the job is written to LiteDB before it is shown, so
        /// any later Update calls find the record.
        /// </summary>
        private void OnUploadJobReceived(UploadJob uploadJob)
        {
            if (uploadJob != null)
            {
                lock (syncRoot)
                {
                    _liteDbClient.Insert(uploadJob);
                }


                AddtoCollection(uploadJob);
            }
        }

        /// <summary>
        /// Each job is added on the UI thread through OnUi, which the CollectionChanged
        /// subscription relies on to hook the job's PropertyChanged.
        /// </summary>
        private void AddtoCollection(UploadJob uploadJob)
        {
            OnUi(() =>
            {
                // Store new job record to job collection
                JobsCollection.Add(uploadJob);
            });
        }

        /// <summary>
        /// Builds the list of names used to check a job against S3: for a network share, an rclone
        /// listing of the Events folder grouped by photo type; for a local folder, a name per photo
        /// from S3Helper.GenerateUniqueFileName; returns null for a missing local folder.
        /// </summary>
        private async Task<List<string>?> CreateFileListAsync(
            UploadJob uploadJob,
            CancellationToken cancellationToken = default)
        {
            if (uploadJob.SourceStorageMode == PhotoStorageMode.NetworkShare)
            {
                var sourceDirectory = NormalizeSmbJobSourceDirectory(uploadJob.SourceDirectory);
                // Also the only accepted root: a source that does not normalize to a path starting
                // with Events/ (case-insensitive) is rejected before rclone is called.
                const string eventPathPrefix = "Events/";
                if (string.IsNullOrWhiteSpace(sourceDirectory) ||
                    !sourceDirectory.StartsWith(eventPathPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new SmbUploadSourceException("The SMB upload source path is invalid. Expected an Events/... folder.");

                // Listing is recursive, so photos in every subfolder of the event are included.
                var listingResult = await _smbRcloneClient.ListFilesAsync(
                    BuildPhotoStorageSmbOptions(),
                    sourceDirectory,
                    recursive: true,
                    cancellationToken);

                if (!listingResult.IsSuccessful)
                    throw new SmbUploadSourceException(listingResult.SanitizedError ?? "Could not access the SMB upload source.");

                if (!listingResult.DirectoryExists)
                    throw new SmbUploadSourceException("The SMB upload source folder could not be found.");

                // The listing is split into Thumbs, Preview and HiRes groups relative to the
                // source directory.
                var photoGroups = SmbPhotoStorageHelper.GroupPhotos(listingResult.Files, sourceDirectory);
                // LowRes takes thumbnails plus previews, so two names per photo; HiRes one name
                // per photo; Both all three; any other type yields an empty list.
                IEnumerable<SmbRemoteFile> photos = uploadJob.UploadType switch
                {
                    UploadType.LowRes => photoGroups.Thumbs.Concat(photoGroups.Preview),
                    UploadType.HiRes => photoGroups.HiRes,
                    UploadType.Both => photoGroups.Thumbs.Concat(photoGroups.Preview).Concat(photoGroups.HiRes),
                    _ => Enumerable.Empty<SmbRemoteFile>()
                };

                // Names are mapped to the form used on S3 so they can be intersected with the
                // bucket listing in VerifyUploadJobCountAfterCompletion.
                return SmbPhotoStorageHelper.CreateS3VerificationNames(photos, sourceDirectory).ToList();
            }

            // A null return leaves FileList null, and VerifyUploadJobCountAfterCompletion then
            // keeps the count reported by rclone progress.
            if (string.IsNullOrEmpty(uploadJob.SourceDirectory) ||
                    !Directory.Exists(uploadJob.SourceDirectory))
                return null;

            // For Both, Union merges the LowRes and HiRes photo lists.
            IEnumerable<FileInfo> localPhotos = uploadJob.UploadType switch
            {
                UploadType.LowRes => GetLowResPhotosFiles(uploadJob.SourceDirectory),
                UploadType.HiRes => GetHiResPhotosFiles(uploadJob.SourceDirectory),
                UploadType.Both => GetLowResPhotosFiles(uploadJob.SourceDirectory).Union(GetHiResPhotosFiles(uploadJob.SourceDirectory)),
                _ => Enumerable.Empty<FileInfo>()
            };

            // Names come from the full path, so the same file name in two folders can produce two
            // entries.
            return localPhotos
                .Select(x => S3Helper.GenerateUniqueFileName(x.FullName))
                .ToList();


        }

        /// <summary>
        /// Called once a finished job has a full count: posts event status at once (instead of
        /// waiting for the next scheduler pass) and then the completion webhook with retries; every
        /// failure here is logged, never thrown.
        /// </summary>
        private async Task ProcessCompletedJob(UploadJob job)
        {
            try
            {
                // Returns immediately without posting when the scheduler is stopped or stopping;
                // the job then stays pending for the next periodic pass or a later launch, since
                // IsStatusUpdated is still false.
                await StartInitialStatusSynchronization(job);

                // The webhook is sent only when IsGalriRio is set, and never for "All" jobs.
                if (Global.IsGalriRio && job.EventCode != "All")
                {
                    try
                    {
                        // CancellationToken.None means the webhook retries are not cut short by a
                        // scheduler stop.
                        await _retryPipeline.ExecuteAsync(async token =>
                            await PostJobCompletionToZapier(job), CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex,
                            "Error posting to Zapier IsActive:{IsActive} ProcessId:{JobProcessId} Eventcode:{EventCode} UploadType:{UploadType} TotalCount:{TotalImages} UploadCount:{UploadedImages}",
                            job.IsActive, job.JobProcessId, job.EventCode, job.UploadType,
                            job.TotalImages, job.UploadedImages);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex,
                    "Error in ProcessCompletedJob ProcessId:{JobProcessId} Eventcode:{EventCode} UploadType:{UploadType} TotalCount:{TotalImages} UploadCount:{UploadedImages}",
                    job.JobProcessId, job.EventCode, job.UploadType,
                    job.TotalImages, job.UploadedImages);
            }
        }

        /// <summary>
        /// Posts only for LowRes jobs when WebHookIsLowRes is set and for HiRes jobs when
        /// WebHookIsHiRes is set; jobs of type Both never post.
        /// </summary>
        private async Task PostJobCompletionToZapier(UploadJob job)
        {
            if (job.UploadType == UploadType.LowRes && _settingsService.WebHookIsLowRes)
            {
                await _zapierClient.UpdateEvent(job.MainEventCode,
                                                job.MainEventID,
                                                job.EventCode,
                                                job.EventID?.ToString(),
                                                job.UploadType);
            }
            else if (job.UploadType == UploadType.HiRes && _settingsService.WebHookIsHiRes)
            {
                await _zapierClient.UpdateEvent(job.MainEventCode,
                                                 job.MainEventID,
                                                 job.EventCode,
                                                 job.EventID?.ToString(),
                                                 job.UploadType);
            }
        }

        /// <summary>
        /// Derives one module status from all jobs and publishes it only when it changes: any
        /// Started job gives Uploading; otherwise any Queued, New or Paused job gives Queued;
        /// otherwise, including an empty list or only Failed and Completed jobs, Completed.
        /// </summary>
        private async Task UpdateUploadModuleStatusAndSendMessageAsync()
        {
            var oldStatus = Global.UploadStatus;
            try
            {
                var snapshot = await OnUiAsync(() => JobsCollection.ToList());
                var isAnyJobStarted = snapshot.Any(x => x.JobStatus == JobStatus.Started);
                UploadModuleStatus newStatus;
                // Example: one Paused and one Started job give Uploading, because the Queued
                // branch requires that no job is Started.
                if (snapshot.Any(x => x.JobStatus == JobStatus.Queued || x.JobStatus == JobStatus.New || x.JobStatus == JobStatus.Paused) && !isAnyJobStarted)
                {
                    newStatus = UploadModuleStatus.Queued;

                }
                else if (isAnyJobStarted)
                {
                    newStatus = UploadModuleStatus.Uploading;
                }
                else
                {
                    newStatus = UploadModuleStatus.Completed;
                }

                // Global.UploadStatus is both the previous value and the published one, so
                // repeated ticks with no change send no message.
                if (oldStatus != newStatus)
                {
                    Global.UploadStatus = newStatus;
                    _messenger?.Send(new UploadModuleMessage(newStatus));
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error updating UploadModuleStatus");
            }
        }

        /// <summary>
        /// Returns the suffix of input starting at the last Events/ (case-insensitive), or input
        /// unchanged when there is none; "gfevents:b/Events/E1/" gives "Events/E1/". Used as the S3
        /// prefix when listing uploaded names.
        /// </summary>
        public static string ExtractEventPath(string input)
        {
            const string marker = "Events/";
            int index = input.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                return input;
            return input[index..];
        }

        /// <summary>
        /// Trims whitespace, turns backslashes into slashes, trims slashes at both ends, then keeps
        /// the part from the last Events/; " \\srv\\Events\\E1\\ " gives "Events/E1", while
        /// "Events" alone has no Events/ and is returned as "Events". Null gives an empty string.
        /// </summary>
        private static string NormalizeSmbJobSourceDirectory(string? sourceDirectory)
        {
            var normalized = (sourceDirectory ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
            const string marker = "Events/";
            var index = normalized.LastIndexOf(marker, StringComparison.OrdinalIgnoreCase);
            return index < 0 ? normalized : normalized[index..];
        }

        /// <summary>
        /// Replaces UploadedImages with a count derived from S3: the job's FileList is intersected
        /// with the names found under the destination prefix; errors are logged and the previous
        /// count is kept.
        /// </summary>
        private async Task VerifyUploadJobCountAfterCompletion(UploadJob uploadJob)
        {
            try
            {

                // A null FileList (missing local folder) leaves UploadedImages at the last rclone
                // progress value.
                if (uploadJob.FileList != null)
                {
                    if (uploadJob.UploadType == UploadType.Both)
                    {
                        // Lowres
                        var lowPath = ExtractEventPath(uploadJob.DestDirectory);
                        var lowUploadedPhotosList =
                            await _s3Helper.GetUniqueFileNamesWithPrefixAsync(Global.LowResAwsBucket, lowPath);
                        // Intersect yields distinct names, so a name listed twice counts once.
                        var lowUploadedFilesCount = uploadJob.FileList.Intersect(lowUploadedPhotosList).Count();
                        // LowRes names come two per photo (thumbnail and preview), so 200 matched
                        // names mean 100 photos; an odd count rounds down.
                        var lowUploadedPhotos = lowUploadedFilesCount / 2;

                        // Highres
                        var hiPath = ExtractEventPath(uploadJob.DestHiResDirectory);
                        var hiUploadedPhotosList =
                            await _s3Helper.GetUniqueFileNamesWithPrefixAsync(Global.HiResAwsBucket, hiPath);
                        var hiUploadedPhotos = uploadJob.FileList.Intersect(hiUploadedPhotosList).Count();

                        // A photo counts as done only when both sides have it: 100 LowRes photos
                        // and 98 HiRes photos give 98.
                        var completedPhotos = Math.Min(lowUploadedPhotos, hiUploadedPhotos);
                        if (completedPhotos > 0)
                        {
                            // Example: TotalImages 120 with 125 matched photos stores 120; a
                            // TotalImages of 0, as on an unscanned Upload All job, is not a cap.
                            if (uploadJob.TotalImages > 0 && completedPhotos > uploadJob.TotalImages)
                            {
                                // S3 can briefly overcount shared thumbnail/preview and HiRes names.
                                // Keep the job count within the immutable source-derived total.
                                completedPhotos = uploadJob.TotalImages;
                            }

                            await UpdateUploadJobStateAsync(uploadJob, job =>
                            {
                                job.UploadedImages = completedPhotos;
                            });
                        }

                        // Only logged; the stored count is already the smaller side.
                        var mismatch = Math.Abs(lowUploadedPhotos - hiUploadedPhotos);
                        if (mismatch > 0)
                        {
                            Log.Debug("Upload mismatch (Both): lowPhotos={Low} hiPhotos={Hi} diff={Diff} Event={EventCode}",
                                    lowUploadedPhotos, hiUploadedPhotos, mismatch, uploadJob.EventCode
                            );
                        }


                    }
                    else
                    {
                        string s3Path = ExtractEventPath(uploadJob.DestDirectory);
                        // Single-type jobs keep their destination in DestDirectory, for HiRes jobs
                        // too, so only the bucket differs by type.
                        var bucketName = uploadJob.UploadType == UploadType.HiRes
                            ? Global.HiResAwsBucket
                            : Global.LowResAwsBucket;

                        var uniqueFileCount = await _s3Helper.GetUniqueFileNamesWithPrefixAsync(bucketName, s3Path);

                        int currentUploadedPhotos = uploadJob.FileList.Intersect(uniqueFileCount).Count();
                        if (currentUploadedPhotos > 0)
                        {
                            // LowRes divides by 2 for the thumbnail and preview pair, HiRes counts
                            // one name per photo; unlike Both, this count is not capped at
                            // TotalImages.
                            var newUploadedImages = uploadJob.UploadType == UploadType.HiRes ? currentUploadedPhotos : currentUploadedPhotos / 2;
                            await UpdateUploadJobStateAsync(uploadJob, job =>
                        {
                            job.UploadedImages = newUploadedImages;
                        });


                            Log.Debug("Uploadcount Refreshed ProcessId:{JobProcessId} Eventcode:{EventCode} IsStatusUpdated:{IsStatusUpdated} IsActive:{IsActive} UploadType:{UploadType} TotalCount:{TotalImages} UploadCount:{UploadedImages}",
                                    uploadJob.JobProcessId, uploadJob.EventCode, uploadJob.IsStatusUpdated, uploadJob.IsActive, uploadJob.UploadType,
                                    uploadJob.TotalImages, uploadJob.UploadedImages);

                        }


                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error refreshing Uploadcount ProcessId:{JobProcessId} Eventcode:{EventCode} UploadType:{UploadType} TotalCount:{TotalImages} UploadCount:{UploadedImages} SourceDir:{SourceDirectory}",
                           uploadJob.JobProcessId, uploadJob.EventCode, uploadJob.UploadType,
                           uploadJob.TotalImages, uploadJob.UploadedImages, uploadJob.SourceDirectory);
            }
        }
        #region Command Handlers
        /// <summary>
        /// Concurrent executions are allowed because each row has its own job; a running job is
        /// confirmed and stopped first, a Paused or Failed job is confirmed, and New, Queued or
        /// Completed jobs are deleted without a prompt.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task DeleteJob(UploadJob uploadJob)
        {
            try
            {
                // StopJob pauses the job before the record is deleted, so the completion handler
                // for the killed process takes its paused path.
                if (uploadJob.JobStatus == JobStatus.Started)
                {
                    var result = await _messageBoxService.ShowConfirm("Confirm delete",
                        "This Job is running. Are you sure you want to stop and delete this job?", "Yes", "No");
                    if (result)
                    {
                        await StopJob(uploadJob);
                    }
                    else
                    {
                        return;
                    }
                }
                else if (uploadJob.JobStatus == JobStatus.Paused || uploadJob.JobStatus == JobStatus.Failed)
                {
                    // Lite members only have combined jobs, so the type is left out of the prompt.
                    var uploadTypeText = IsLiteMember ? string.Empty : uploadJob.UploadType.ToString();

                    var result = await _messageBoxService.ShowConfirm("Confirm delete",
                        $"Are you sure you want to delete this event {uploadJob.EventCode} {uploadTypeText} upload?"
                        , "Yes", "No");

                    if (!result)
                    {
                        return;
                    }
                }

                // The database record is deleted before the list entry; IsStatusSynchronizationDue
                // then fails for the job because it is no longer in JobsCollection, which stops
                // any pending status post for it.
                lock (syncRoot)
                {
                    _liteDbClient?.Delete(uploadJob.UploadJobId);
                }

                await OnUiAsync(() => JobsCollection.Remove(uploadJob));

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error deleting Upload Job Eventcode:{EventCode} UploadType:{UploadType} TotalCount:{TotalImages} UploadCount:{UploadedImages} SourceDir:{SourceDirectory}", uploadJob.EventCode, uploadJob.UploadType, uploadJob.TotalImages, uploadJob.UploadedImages, uploadJob.SourceDirectory);
            }
        }
        /// <summary>
        /// Evaluated only on the UI thread; RequeryAllToolbarCommands raises the change there
        /// whenever the list or a job status changes.
        /// </summary>
        private bool CanDeleteAllCompletedJobs()
        {
            if (!IsUiThread) return false;
            return JobsCollection.Any(j => j.JobStatus == JobStatus.Completed);
        }

        /// <summary>
        /// Removes every Completed job at once, whatever its age or count, unlike the 48-hour
        /// clean-up in RemoveOldCompletedJobsAsync.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanDeleteAllCompletedJobs))]
        private async Task DeleteAllCompletedJobs()
        {


            try
            {
                var snapshot = await OnUiAsync(() => JobsCollection.ToList());

                var completedJobs = snapshot.Where(x => x.JobStatus == JobStatus.Completed).ToList();
                if (completedJobs == null || completedJobs.Count == 0)
                {
                    return;
                }
                // All database deletes happen under one lock hold, then the list removals in one
                // UI call.
                lock (syncRoot)
                    foreach (var job in completedJobs)
                    {
                        _liteDbClient?.Delete(job.UploadJobId);
                    }

                await OnUiAsync(() =>
                {
                    foreach (UploadJob job in completedJobs)
                    {
                        JobsCollection.Remove(job);
                    }
                });

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error deleting completed jobs. " + ex.Message);
                await _messageBoxService.ShowError("Error", "Error deleting completed jobs.");
            }

        }
        /// <summary>
        /// Enabled only while at least one job is Started, checked on the UI thread.
        /// </summary>
        private bool CanPauseJobs()
        {
            if (!IsUiThread) return false;
            return JobsCollection.Any(j => j.JobStatus == JobStatus.Started);
        }

        /// <summary>
        /// uploadType null pauses every job; "LowRes" or "HiRes" matches the enum name and pauses
        /// only that type; any other string, including "Both", pauses nothing.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanPauseJobs))]
        private async Task PauseJobs(string? uploadType)
        {
            try
            {
                var snapshot = await OnUiAsync(() => JobsCollection.ToList());

                IList<UploadJob> jobsToStop;
                IList<UploadJob> jobsToPause;
                if (uploadType == null)
                {
                    jobsToStop = snapshot
                            .Where(x => x.JobStatus == JobStatus.Started).ToList();

                    jobsToPause = snapshot
                            .Where(x => x.JobStatus == JobStatus.Queued).ToList();

                }
                else if (uploadType == UploadType.LowRes.ToString())
                {
                    jobsToStop = snapshot
                            .Where(x => x.JobStatus == JobStatus.Started &&
                                        x.UploadType == UploadType.LowRes).ToList();

                    jobsToPause = snapshot
                                .Where(x => x.JobStatus == JobStatus.Queued &&
                                            x.UploadType == UploadType.LowRes).ToList();

                }
                else if (uploadType == UploadType.HiRes.ToString())
                {
                    jobsToStop = snapshot
                                 .Where(x => x.JobStatus == JobStatus.Started &&
                                             x.UploadType == UploadType.HiRes).ToList();
                    jobsToPause = snapshot
                                            .Where(x => x.JobStatus == JobStatus.Queued &&
                                                        x.UploadType == UploadType.HiRes).ToList();
                }
                else
                {
                    // An unrecognized type string leaves both lists empty, so nothing changes and
                    // no error is raised.
                    jobsToStop = [];
                    jobsToPause = [];
                }

                // Queued jobs become Paused on the UI and are then persisted, so the scheduler
                // does not start them and a restart keeps them paused.
                if (jobsToPause.Count > 0)
                {
                    // Pause the queued jobs
                    await OnUiAsync(() =>
                    {
                        foreach (UploadJob job in jobsToPause)
                        {
                            job.JobStatus = JobStatus.Paused;
                            job.ControlStatus = ControlStatus.Resume;
                        }
                    });
                    lock (syncRoot)
                        foreach (UploadJob job in jobsToPause)
                            _liteDbClient.Update(job);
                }
                // Running jobs go through StopJob, which pauses, kills the process and persists
                // each one in turn.
                if (jobsToStop.Count > 0)
                {
                    // Stop the running jobs
                    foreach (UploadJob job in jobsToStop)
                    {
                        await StopJob(job);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error pausing jobs. uploadTpe param:{uploadType}", uploadType);
            }

        }
        /// <summary>
        /// Only New and Paused jobs become Queued, with the Start control and both process times
        /// cleared; Queued, Started and Completed jobs are returned early so they are not reset.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]
        private async Task QueueJob(UploadJob uploadJob)
        {
            if (uploadJob == null) return;
            try
            {

                if (uploadJob.JobStatus == JobStatus.Queued || uploadJob.JobStatus == JobStatus.Started || uploadJob.JobStatus == JobStatus.Completed)
                {
                    // Already queued/started/completed the Job
                    return;
                }
                // The change is persisted through UpdateUploadJobStateAsync, and the scheduler
                // picks the job up on a later tick within its concurrency limit.
                if (uploadJob.JobStatus == JobStatus.New || uploadJob.JobStatus == JobStatus.Paused)
                {
                    // Queue it
                    await UpdateUploadJobStateAsync(uploadJob, job =>
                {
                    job.JobStatus = JobStatus.Queued;
                    job.ControlStatus = ControlStatus.Start;
                    job.ProcessStartTime = null;
                    job.ProcessEndTime = null;
                });
                }

                Log.Debug("Queued job by user. EventCode:{EventCode} Type:{UploadType} Status:{JobStatus}", uploadJob.EventCode, uploadJob.UploadType, uploadJob.JobStatus);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error queuing job. EventCode:{EventCode}", uploadJob?.EventCode);
                await _messageBoxService.ShowError("Error", "Error queuing job.");
            }
        }




        /// <summary>
        /// uploadType null queues every New or Paused job; "LowRes" or "HiRes" limits this to that
        /// type. With no jobs at all and no type, the command instead offers a full resync of the
        /// Events folder.
        /// </summary>
        [RelayCommand]
        private async Task QueueJobs(string? uploadType)
        {
            try
            {
                var snapshot = await OnUiAsync(() => JobsCollection.ToList());

                var isListEmpty = snapshot.Count == 0;
                // The empty-list case is the only path to AddJobsForEntireEventsFolder, so a
                // resync cannot be requested while any job is listed.
                if (uploadType == null && isListEmpty)
                {

                    // The warning text differs by storage mode because a network share is
                    // re-listed over the LAN.
                    var extraNote = _settingsService.SelectedPhotoStorageMode == PhotoStorageMode.NetworkShare
                        ? "This recovery scan may take a long time for a large Network Share. Rclone will upload only missing or size-mismatched photos; existing matching photos will be skipped."
                        : "This may take several minutes to check and upload. Only missing or incomplete photos will be uploaded, no duplicates will be created.";

                    var confirmResult = await _messageBoxService.ShowConfirm("Resync photo storage?", extraNote, "Yes", "No");
                    if (confirmResult)
                        await AddJobsForEntireEventsFolder();

                    return;
                }

                IList<UploadJob> jobsToQueue;
                if (uploadType == null)
                {
                    jobsToQueue = snapshot
                            .Where(x => x.JobStatus == JobStatus.Paused || x.JobStatus == JobStatus.New).ToList();
                }
                else if (uploadType == UploadType.LowRes.ToString())
                {
                    jobsToQueue = snapshot
                            .Where(x => (x.JobStatus == JobStatus.Paused || x.JobStatus == JobStatus.New) && x.UploadType == UploadType.LowRes).ToList();
                }
                else if (uploadType == UploadType.HiRes.ToString())
                {
                    jobsToQueue = snapshot
                                .Where(x => (x.JobStatus == JobStatus.Paused || x.JobStatus == JobStatus.New) && x.UploadType == UploadType.HiRes).ToList();
                }
                else
                {
                    jobsToQueue = [];
                }

                // Status is set on the UI first so the toolbar reflects it at once, then each job
                // is persisted under syncRoot.
                if (jobsToQueue.Count > 0)
                {
                    // Queue them first (so they show in toolbar state)
                    await OnUiAsync(() =>
                    {
                        foreach (UploadJob job in jobsToQueue)
                        {
                            job.JobStatus = JobStatus.Queued;
                        }
                    });
                    lock (syncRoot)
                        foreach (UploadJob job in jobsToQueue)
                        {
                            _liteDbClient.Update(job);
                        }
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error queuing jobs. " + ex.Message);
                await _messageBoxService.ShowError("Error", "Error queuing jobs.");
            }

        }


        /// <summary>
        /// Starts New or Paused jobs directly, one after another under asyncLock, without the
        /// per-type limits the scheduler tick applies; the type filter works as in QueueJobs.
        /// </summary>
        [RelayCommand]
        private async Task StartJobs(string? uploadType)
        {
            try
            {
                var snapshot = await OnUiAsync(() => JobsCollection.ToList());

                IList<UploadJob> jobsToStart;
                if (uploadType == null)
                {
                    jobsToStart = snapshot
                            .Where(x => x.JobStatus == JobStatus.Paused || x.JobStatus == JobStatus.New).ToList();
                }
                else if (uploadType == UploadType.LowRes.ToString())
                {
                    jobsToStart = snapshot
                            .Where(x => (x.JobStatus == JobStatus.Paused || x.JobStatus == JobStatus.New) && x.UploadType == UploadType.LowRes).ToList();
                }
                else if (uploadType == UploadType.HiRes.ToString())
                {
                    jobsToStart = snapshot
                                .Where(x => (x.JobStatus == JobStatus.Paused || x.JobStatus == JobStatus.New) && x.UploadType == UploadType.HiRes).ToList();
                }
                else
                {
                    jobsToStart = [];
                }



                if (jobsToStart.Count > 0)
                {
                    // Start them
                    foreach (UploadJob job in jobsToStart)
                    {
                        // Each start waits for any start or stop in progress from the scheduler or
                        // another command.
                        await asyncLock.WaitAsync();
                        try
                        {
                            await StartJob(job);
                        }
                        finally
                        {
                            asyncLock.Release();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error Starting jobs. " + ex.Message);
                await _messageBoxService.ShowError("Error", "Error starting jobs.");
            }

        }

        /// <summary>
        /// Collects non-hidden photos from every subdirectory, at any depth, whose path ends with
        /// Thumbs or Preview (case-insensitive); the root folder itself is not searched, and a
        /// missing folder gives an empty list.
        /// </summary>
        public static List<FileInfo> GetLowResPhotosFiles(string folder)
        {
            var photos = new List<FileInfo>();
            var di = new DirectoryInfo(folder);
            if (di.Exists)
            {
                // The EndsWith test is on the whole path, so a folder named MyPreview matches too.
                foreach (var dir in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)
                           .Where(d => d.EndsWith("Thumbs", StringComparison.OrdinalIgnoreCase)
                                       || d.EndsWith("Preview", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    photos.AddRange(DirectoryHelper.GetNonHiddenPhotos(dir));
                }
            }
            return photos;
        }

        /// <summary>
        /// Same as GetLowResPhotosFiles but for folders whose path ends with HiRes.
        /// </summary>
        public static List<FileInfo> GetHiResPhotosFiles(string folder)
        {
            var photos = new List<FileInfo>();
            var di = new DirectoryInfo(folder);
            if (di.Exists)
            {
                foreach (var dir in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories)
                           .Where(d => d.EndsWith("HiRes", StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    photos.AddRange(DirectoryHelper.GetNonHiddenPhotos(dir));
                }
            }
            return photos;
        }


        /// <summary>
        /// Creates the Upload All jobs for a full resync, with event code and main event ID "All":
        /// one Both job for Lite members, otherwise a LowRes job followed by a HiRes job, all
        /// queued and persisted at once.
        /// </summary>
        private async Task AddJobsForEntireEventsFolder()
        {
            // For a network share the source is the relative "Events" path on the share,
            // normalized later; for a local store it is the Events folder under
            // PhotoStorageFolder.
            var usingNetworkShare = _settingsService.SelectedPhotoStorageMode == PhotoStorageMode.NetworkShare;
            // SMB recovery upload browses the selected Events directly from LAN storage.
            string eventsFolder = usingNetworkShare
                ? "Events"
                : Path.Combine(_settingsService.PhotoStorageFolder, "Events");
            var sourceMode = usingNetworkShare ? PhotoStorageMode.NetworkShare : PhotoStorageMode.LocalFolder;
            // Only the local folder can be checked here; the share path is checked when the job
            // starts.
            if (!usingNetworkShare)
            {
                if (!Directory.Exists(eventsFolder))
                {
                    await _messageBoxService.ShowError("Error", "Events folder in storage does not exist: " + eventsFolder);
                    return;
                }
            }

            // With a bucket named b, these give "gfevents:b/Events/"; ExtractEventPath later cuts
            // them down to "Events/" for S3 listing.
            var lowResBucketUrl = "gfevents:" + Global.LowResAwsBucket + "/" + "Events" + "/";
            var highResBucketUrl = "gfevents:" + Global.HiResAwsBucket + "/" + "Events" + "/";
            // A Lite combined job carries both destinations, DestDirectory for LowRes and
            // DestHiResDirectory for HiRes.
            if (IsLiteMember)
            {
                //Combined setup
                var combinedUploadJob = UploadJob.CreateNew();
                combinedUploadJob.EventCode = "All";
                combinedUploadJob.MainEventID = "All";
                combinedUploadJob.UploadedImages = 0;
                // Left at 0 until counted; a job that completes with TotalImages 0 passes the
                // UploadedImages >= TotalImages check in RcloneProcess_UploadCompleted.
                combinedUploadJob.TotalImages = 0; // will be updated by count task
                combinedUploadJob.UploadType = UploadType.Both;
                combinedUploadJob.JobStatus = JobStatus.Queued;
                combinedUploadJob.ControlStatus = ControlStatus.Start;
                combinedUploadJob.SourceDirectory = eventsFolder;
                combinedUploadJob.SourceStorageMode = sourceMode;
                combinedUploadJob.DestDirectory = lowResBucketUrl;
                combinedUploadJob.DestHiResDirectory = highResBucketUrl;

                OnUploadJobReceived(combinedUploadJob);

                // For a network share no local count is possible, so TotalImages stays 0.
                if (!usingNetworkShare)
                    StartBackgroundTotalScan(combinedUploadJob, () =>
                            PhotoCounter.CountPhotosInFolders(eventsFolder, "HiRes"));
            }
            else
            {
                // Enqueue the LowRes job first
                var uploadJob = UploadJob.CreateNew();
                // "All" is the marker that makes PreStartEventSatusUpdate, the webhook and
                // StatusConfigurationError skip per-event status work.
                uploadJob.EventCode = "All";
                uploadJob.MainEventID = "All";
                uploadJob.UploadedImages = 0;
                uploadJob.TotalImages = 0; // unknown at enqueue time
                uploadJob.UploadType = UploadType.LowRes;
                uploadJob.JobStatus = JobStatus.Queued;
                uploadJob.ControlStatus = ControlStatus.Start;
                uploadJob.SourceDirectory = eventsFolder;
                uploadJob.SourceStorageMode = sourceMode;
                uploadJob.DestDirectory = lowResBucketUrl;
                // Received before the HiRes job, so it is inserted and shown first.
                OnUploadJobReceived(uploadJob);

                // Queue the HiRes job right after this one
                var uploadJobHiRes = UploadJob.CreateNew();
                uploadJobHiRes.EventCode = "All";
                uploadJobHiRes.MainEventID = "All";
                uploadJobHiRes.UploadedImages = 0;
                uploadJobHiRes.TotalImages = 0; // unknown at enqueue time
                uploadJobHiRes.UploadType = UploadType.HiRes;
                uploadJobHiRes.JobStatus = JobStatus.Queued;
                uploadJobHiRes.ControlStatus = ControlStatus.Start;
                uploadJobHiRes.SourceDirectory = eventsFolder;
                uploadJobHiRes.SourceStorageMode = sourceMode;
                uploadJobHiRes.DestDirectory = highResBucketUrl;
                OnUploadJobReceived(uploadJobHiRes);

                // SMB is the source of truth; the verification engine owns recovery.
                if (!usingNetworkShare)
                {
                    // The combined job above counts HiRes photos only, one file per photo.
                    StartBackgroundTotalScan(uploadJobHiRes, () =>
                        PhotoCounter.CountPhotosInFolders(eventsFolder, "HiRes"));

                    // Thumbs and Preview hold two files per photo, so 300 files give a total of
                    // 150.
                    StartBackgroundTotalScan(uploadJob, () =>
                        PhotoCounter.CountPhotosInFolders(eventsFolder, "Thumbs", "Preview") / 2);
                }
            }
        }
        /// <summary>
        /// Counts on a pool thread so a large folder does not block the caller; the result is set
        /// on the UI and then persisted, and any failure is only logged, leaving TotalImages at its
        /// previous value.
        /// </summary>
        private void StartBackgroundTotalScan(UploadJob job, Func<int> getTotalImages)
        {
            // Fire & forget; avoids adding an "await" requirement here
            Task.Run(async () =>
            {
                try
                {
                    // The count runs before the UI update, so the job shows 0 until the whole scan
                    // finishes.
                    int total = getTotalImages();
                    await OnUiAsync(() => job.TotalImages = total);

                    // The update is written after the UI change, so LiteDB holds the same total
                    // the user sees.
                    lock (syncRoot)
                    {
                        _liteDbClient.Update(job);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Failed to scan/update TotalImages. EventCode:{EventCode} Type:{UploadType} SourceDir:{SourceDirectory}",
                              job.EventCode, job.UploadType, job.SourceDirectory);
                }
            });
        }


        /// <summary>
        /// Row action that dispatches on the job's ControlStatus: Start and Resume both start the
        /// job, Stop stops it; any other value does nothing.
        /// </summary>
        [RelayCommand(AllowConcurrentExecutions = true)]

        private async Task ProcessJob(UploadJob uploadJob)
        {

            if (uploadJob.ControlStatus == ControlStatus.Start)
            {

                // All three branches take asyncLock, so a row stop waits until any start in
                // progress (including the SMB listing in StartJob) has finished.
                await asyncLock.WaitAsync();
                try
                {
                    await StartJob(uploadJob);
                }
                finally
                {
                    asyncLock.Release();
                }

            }
            else if (uploadJob.ControlStatus == ControlStatus.Stop)
            {

                await asyncLock.WaitAsync();
                try
                {
                    await StopJob(uploadJob);
                }
                finally
                {
                    asyncLock.Release();
                }

            }
            else if (uploadJob.ControlStatus == ControlStatus.Resume)
            {

                await asyncLock.WaitAsync();
                try
                {
                    await StartJob(uploadJob);
                }
                finally
                {
                    asyncLock.Release();
                }

            }
        }

        /// <summary>
        /// Pauses a job and kills its process: status changes to Paused with Resume first, then the
        /// process is stopped, the stale speed is cleared and the job is persisted; a null job is
        /// ignored.
        /// </summary>
        private async Task StopJob(UploadJob uploadJob)
        {
            try
            {
                if (uploadJob != null)
                {
                    // Paused is set before Stop so the completion handler, which may run as soon
                    // as the process exits, sees a paused job rather than marking it Failed.
                    await OnUiAsync(() =>
                    {
                        uploadJob.JobStatus = JobStatus.Paused;
                        uploadJob.ControlStatus = ControlStatus.Resume;

                    });

                    // A job without an RcloneProcess, such as a Queued one, is only paused.
                    if (uploadJob.JobProcess is RcloneProcess process)
                    {
                        process.Stop();
                    }
                    await OnUiAsync(() =>
                    {
                        // Clear the stale ETA
                        uploadJob.Eta = null;
                        uploadJob.SpeedMbps = 0;
                    });
                    // Persisted after the telemetry reset so LiteDB holds the paused state with
                    // cleared speed.
                    lock (syncRoot)
                    {
                        _liteDbClient.Update(uploadJob);
                    }
                    Log.Debug("UploadJob paused Eventcode:{EventCode} JobStatus:{JobStatus} TotalCount:{TotalImages} UploadCount:{UploadedImages} SourceDir:{SourceDirectory}",
                            uploadJob.EventCode, uploadJob.JobStatus, uploadJob.TotalImages, uploadJob.UploadedImages, uploadJob.SourceDirectory);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error stopping Job Eventcode: {EventCode}", uploadJob.EventCode);
                await _messageBoxService.ShowError("Error", "Error stopping job.");
            }
        }

        /// <summary>
        /// Prepares the event on the API before upload: LowRes and Both jobs update the event
        /// status, LowRes jobs also enable colour correction when asked; Upload All jobs skip both.
        /// </summary>
        private async Task PreStartEventSatusUpdate(UploadJob uploadJob)
        {
            if (uploadJob.EventCode == "All") return;
            // Each call goes through the retry pipeline; a failure after all attempts propagates
            // to StartJob, which marks the job Failed.
            if (uploadJob.UploadType == UploadType.LowRes || uploadJob.UploadType == UploadType.Both)
            {
                Log.Debug("Enabling Event UploadJob  EventCode:{EventCode}  Type:{UploadType} Total Images:{TotalImages}", uploadJob.EventCode, uploadJob.UploadType, uploadJob.TotalImages);
                await _retryPipeline.ExecuteAsync(async token => await EnableEvent(uploadJob));
            }
            // Colour correction is requested for LowRes jobs only, not for Both.
            if (uploadJob.UploadType == UploadType.LowRes)
            {
                await _retryPipeline.ExecuteAsync(async token => await SetColorCorrectionApiIfEnabled(uploadJob));
            }



        }
        /// <summary>
        /// Does nothing unless the job asks for colour correction and has a non-blank EventPath.
        /// </summary>
        private async Task SetColorCorrectionApiIfEnabled(UploadJob uploadJob)
        {
            if (!uploadJob.IsColorCorrectEnable || string.IsNullOrWhiteSpace(uploadJob.EventPath))
                return;

            await _gfCorrectionApiClient.SetCorrectionEnabledAsync(uploadJob.EventPath, true);

        }
        /// <summary>
        /// Reads the event and sets its status: a status code of 0 or below becomes Creating, above
        /// 0 becomes Available; a null result changes nothing.
        /// </summary>
        private async Task EnableEvent(UploadJob uploadJob)
        {

            var eventResult = await _gfapiClient.GetEvent(uploadJob.MainEventID, uploadJob.EventCode);
            if (eventResult != null && eventResult.ZALDEVIAStatusCode <= 0)
            {
                await _gfapiClient.UpdateEventStatus(eventResult.EventID.ToString(), null, (int)ZALDEVIAStatusCode.Creating);
            }
            else if (eventResult != null && eventResult.ZALDEVIAStatusCode > 0)
            {
                await _gfapiClient.UpdateEventStatus(eventResult.EventID.ToString(), null, (int)ZALDEVIAStatusCode.Available);
            }
        }

        /// <summary>
        /// Applies a change to the job on the UI and then persists it under syncRoot; most state
        /// changes in this class go through here so the list and LiteDB stay in step.
        /// </summary>
        private async Task UpdateUploadJobStateAsync(UploadJob uploadJob, Action<UploadJob> update)
        {
            await OnUiAsync(() => update(uploadJob));
            lock (syncRoot)
            {
                _liteDbClient.Update(uploadJob);
            }
        }

        /// <summary>
        /// Built from the current settings on each call, so edited storage settings apply to the
        /// next listing or start.
        /// </summary>
        private SmbConnectionOptions BuildPhotoStorageSmbOptions()
        {
            return new SmbConnectionOptions(
                _settingsService.PhotoStorageServer,
                _settingsService.PhotoStorageShareName,
                _settingsService.PhotoStorageShareFolder,
                _settingsService.PhotoStorageUsername,
                _settingsService.PhotoStoragePassword);
        }

        /// <summary>
        /// For a network-share job, checks and prepares the SMB source for rclone; returns null for
        /// any other mode, which makes StartJob use the local RcloneProcess constructor.
        /// </summary>
        private async Task<SmbPreparedSource?> PrepareUploadJobSourceAsync(UploadJob uploadJob, CancellationToken cancellationToken = default)
        {
            // Only network-share jobs need a prepared source.
            if (uploadJob.SourceStorageMode != PhotoStorageMode.NetworkShare)
                return null;

            try
            {
                // Verification is complete before a Network Edition user can enqueue a share job.
                // Scanning 70k+ SMB files again on startup would delay the visible Uploading state.
                if (!uploadJob.IsSmbAllEventsJob)
                    await CreateFileListAsync(uploadJob, cancellationToken);
                // The listing above only validates: it throws on a missing Events/ path or folder,
                // and its result is discarded.
                return await _smbRcloneClient.PrepareSourceAsync(
                    BuildPhotoStorageSmbOptions(),
                    NormalizeSmbJobSourceDirectory(uploadJob.SourceDirectory),
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (SmbUploadSourceException)
            {
                throw;
            }
            catch (InvalidOperationException ex)
            {
                // InvalidOperationException messages pass through as user-visible text; other
                // exceptions are replaced by a fixed message, while cancellation and the
                // user-message exception pass through as they are.
                throw new SmbUploadSourceException(ex.Message);
            }
            catch
            {
                // Detailed SMB diagnostics stay in file logs; keep UI messages secret-free.
                throw new SmbUploadSourceException("Could not prepare the SMB upload source. Please verify the saved network storage settings.");
            }
        }

        /// <summary>
        /// Starts one job: prepares the SMB source when needed, updates event status, builds an
        /// RcloneProcess with the type's photo concurrency, hooks its events, starts it off the UI
        /// thread and marks the job Started; any failure marks the job Failed and persists it.
        /// </summary>
        private async Task StartJob(UploadJob uploadJob)
        {

            try
            {
                // Runs first so an unreachable or invalid share fails the start before any event
                // status is changed.
                var preparedSmbSource = await PrepareUploadJobSourceAsync(uploadJob);

                // A retry failure here also fails the start, so the job never runs with an event
                // that was not updated.
                await PreStartEventSatusUpdate(uploadJob);

                // An Upload All job is re-verified from scratch, so its counters and telemetry
                // restart from zero.
                if (uploadJob.IsSmbAllEventsJob)
                {
                    await OnUiAsync(() =>
                    {
                        uploadJob.UploadedImages = 0;
                        uploadJob.SpeedMbps = 0;
                        uploadJob.Eta = null;
                    });
                }

                // LowRes uses the LowRes photo limit; HiRes and Both use the HiRes limit.
                var maxConcurrentUploadPhotos = uploadJob.UploadType == UploadType.LowRes ?
                    _settingsService.MaxConcurrentLowResUploadPhotos :
                    _settingsService.MaxConcurrentHiResUploadPhotos;

                Log.Debug("Starting Process for UploadJob  EventCode:{EventCode}  Type:{UploadType} Total Images:{TotalImages}", uploadJob.EventCode, uploadJob.UploadType, uploadJob.TotalImages);
                // A prepared SMB source selects the network constructor; otherwise rclone reads
                // the local folder.
                var rcloneProcess = preparedSmbSource is null
                    ? new RcloneProcess(uploadJob, maxConcurrentUploadPhotos)
                    : new RcloneProcess(uploadJob, maxConcurrentUploadPhotos, preparedSmbSource);

                // Handlers are attached before Start so no early progress or exit is missed.
                rcloneProcess.ProgressChanged += RcloneProcess_ProgressChanged;
                rcloneProcess.UploadCompleted += RcloneProcess_UploadCompleted;

                // Marking the job Started before launch makes the module show Uploading during a
                // start that can take long, and lets StopJob find the process.
                if (uploadJob.IsSmbAllEventsJob)
                {
                    // The Upload All job is marked started before rclone is launched.
                    await UpdateUploadJobStateAsync(uploadJob, job =>
                    {
                        job.JobProcess = rcloneProcess;
                        job.JobStatus = JobStatus.Started;
                        job.ControlStatus = ControlStatus.Stop;
                        job.ProcessEndTime = null;
                        job.ProcessStartTime = DateTime.Now;
                    });
                }

                // RcloneProcess.Start() can block the caller while it probes rclone,
                // starts the child and consumes stderr. Never run it on the UI thread.
                var started = await Task.Run(rcloneProcess.Start);
                // Start reports false rather than throwing for a failed launch, so it is turned
                // into an exception to reach the Failed handling below.
                if (!started)
                    throw new InvalidOperationException(
                        "Rclone could not start the upload job.");

                // Other jobs are marked Started only after rclone is running, so a failed launch
                // never shows as Started.
                if (!uploadJob.IsSmbAllEventsJob)
                {
                    await UpdateUploadJobStateAsync(uploadJob, job =>
                    {
                        job.JobProcess = rcloneProcess;
                        job.JobStatus = JobStatus.Started;
                        job.ControlStatus = ControlStatus.Stop;

                        job.ProcessEndTime = null;
                        job.ProcessStartTime = DateTime.Now;
                    });
                }

                // status/count refresh now happens in UploadCompleted

            }
            catch (Exception ex)
            {
                // Network-share failures are shown to the user in a message box; local failures
                // are only logged.
                var isSmbJob = uploadJob.SourceStorageMode == PhotoStorageMode.NetworkShare;
                // Only the user-message exception's text is shown; any other exception gives the
                // fixed text.
                var userMessage = ex is SmbUploadSourceException ? ex.Message : "Could not start the upload job.";

                // For SMB jobs the exception object is not passed to the logger, so its details
                // are not written to the application log.
                if (isSmbJob)
                {
                    // Full rclone/provider diagnostics belong in the separate rolling file
                    // logs. Keep UI and default app logs free of provider response bodies.
                    Log.Error(
                        "SMB upload failed to start. EventCode:{EventCode} SourceDir:{SourceDirectory} Type:{UploadType}",
                        uploadJob.EventCode,
                        uploadJob.SourceDirectory,
                        uploadJob.UploadType);
                }
                else
                {
                    Log.Error(ex, "Error in Upload  EventCode:{EventCode} SourceDir:{SourceDirectory} Type:{UploadType} Total Images:{TotalImages} UploadedImages:{UploadedImages}",
                               uploadJob.EventCode, uploadJob.SourceDirectory, uploadJob.UploadType, uploadJob.TotalImages, uploadJob.UploadedImages);
                }

                // IsActionEnabled is turned on so the row offers its error detail action, and
                // Resume lets the user try again.
                await UpdateUploadJobStateAsync(uploadJob, job =>
                {
                    job.JobStatus = JobStatus.Failed; // will show error instead of stop -follow on message will remove job.
                    job.ControlStatus = ControlStatus.Resume;
                    job.ProcessEndTime = DateTime.Now;
                    job.IsActionEnabled = true; // to enable error detail button
                    // Clear stale transfer telemetry when startup fails before rclone reports progress.
                    job.SpeedMbps = 0;
                    job.Eta = null;
                });

                // The message box is awaited after the state is saved, so the row already shows
                // Failed while the dialog is open.
                if (isSmbJob)
                    await _messageBoxService.ShowError("Network Upload Failed", userMessage);
            }
        }

        /// <summary>
        /// Snapshot of the job fields taken on the UI thread for one status post, so the API calls
        /// use stable values even if the job changes meanwhile; ConfirmedHiRes records whether a
        /// HiRes sibling of the same session and event was already posted.
        /// </summary>
        private sealed record CompletionStatusRequest(
            int EventId,
            string MainEventId,
            string EventCode,
            UploadType UploadType,
            bool IsActive,
            bool ConfirmedHiRes);

        /// <summary>
        /// Handles an rclone exit: exit code 0 reconciles the count and completes the job; a
        /// non-zero exit of a job the user paused leaves it paused; any other exit marks it Failed.
        /// Everything is inside try/catch because exceptions from an async void handler are not
        /// observed by any caller.
        /// </summary>
        private async void RcloneProcess_UploadCompleted(object? sender, UploadCompletedEventArgs e)
        {
            try
            {
                // The job comes from the process, not from the list, so a job deleted meanwhile is
                // still updated here.
                if (sender is RcloneProcess process && process.UploadJob is UploadJob uploadJob)
                {
                    // The end time is stamped for every exit; RemoveOldCompletedJobsAsync measures
                    // its 48 hours from it.
                    await UpdateUploadJobStateAsync(uploadJob, job =>
                    {
                        job.ProcessEndTime = DateTime.Now;
                        job.SpeedMbps = 0;
                    });

                    // On success the file list is built again after transfer, so the count
                    // reflects what is on S3 now.
                    if (e.ExitCode == 0)
                    {
                        // Rclone verifies the SMB side after the run; keep the website count as the
                        // reconciled destination count instead of falsely claiming a partial host scan.
                        if (!uploadJob.IsSmbAllEventsJob)
                        {
                            try
                            {
                                // CreateFileListAsync throws the user-message exception only for
                                // network-share sources; VerifyUploadJobCountAfterCompletion logs
                                // its own errors and keeps the old count.
                                uploadJob.FileList = await CreateFileListAsync(uploadJob);
                                await VerifyUploadJobCountAfterCompletion(uploadJob);
                            }
                            catch (SmbUploadSourceException ex)
                            {
                                Log.Error(
                                    "Could not enumerate SMB upload source after completion. EventCode:{EventCode} SourceDir:{SourceDirectory} Type:{UploadType}",
                                    uploadJob.EventCode,
                                    uploadJob.SourceDirectory,
                                    uploadJob.UploadType);

                                // The failure is persisted and shown, and the return skips the
                                // Completed update below.
                                await UpdateUploadJobStateAsync(uploadJob, job =>
                                {
                                    // Do not mark a verified network upload completed when the
                                    // source host cannot be listed after transfer.
                                    job.JobStatus = JobStatus.Failed;
                                    job.ControlStatus = ControlStatus.Resume;
                                    job.IsActionEnabled = true;
                                    job.Eta = null;
                                });
                                await _messageBoxService.ShowError(
                                    "Network Upload Verification Failed",
                                    ex.Message);
                                return;
                            }
                        }

                        // Completed is set whether or not the count is full; only a full count
                        // leads to status posting and the webhook.
                        await UpdateUploadJobStateAsync(uploadJob, job =>
                        {
                            job.JobStatus = JobStatus.Completed;
                            job.IsActionEnabled = false;
                        });

                        // Example: 118 uploaded of 120 stays Completed without a status post;
                        // RemoveOldCompletedJobsAsync also keeps it, since its counts differ.
                        if (uploadJob.UploadedImages >= uploadJob.TotalImages)
                        {
                            Log.Debug("Uploaded all photos.Updating Status for ProcessId:{JobProcessId} Eventcode:{EventCode} JobStatus:{JobStatus} TotalCount:{TotalImages} UploadCount:{UploadedImages} SourceDir:{SourceDirectory}",
                            uploadJob.JobProcessId, uploadJob.EventCode, uploadJob.JobStatus, uploadJob.TotalImages, uploadJob.UploadedImages, uploadJob.SourceDirectory);
                            await ProcessCompletedJob(uploadJob);
                        }
                        else
                        {
                            Log.Debug("Uploaded Finished but uploaded count is less than total ProcessId:{JobProcessId} Eventcode:{EventCode} JobStatus:{JobStatus} TotalCount:{TotalImages} UploadCount:{UploadedImages} SourceDir:{SourceDirectory}",
                            uploadJob.JobProcessId, uploadJob.EventCode, uploadJob.JobStatus, uploadJob.TotalImages, uploadJob.UploadedImages, uploadJob.SourceDirectory);
                        }
                    }
                    else
                    {
                        // A job that was paused by the user is not marked failed when its process exits.
                        if (uploadJob.JobStatus == JobStatus.Paused && (e.ExitCode == -1 || uploadJob.IsSmbAllEventsJob))
                        {
                            // Exit code -1, or any exit for an SMB all-events job, counts as the
                            // user's stop; the job keeps the state StopJob saved.
                            Log.Debug("RcloneProcess exited while paused ProcessId:{JobProcessId} Exitcode:{ExitCode} Eventcode:{EventCode} JobStatus:{JobStatus} TotalCount:{TotalImages} UploadCount:{UploadedImages} SourceDir:{SourceDirectory}",
                               uploadJob.JobProcessId, e.ExitCode, uploadJob.EventCode, uploadJob.JobStatus, uploadJob.TotalImages, uploadJob.UploadedImages, uploadJob.SourceDirectory);
                            return;
                        }

                        // Any other non-zero exit fails the job, including one the user paused
                        // when rclone exited with another code.
                        await UpdateUploadJobStateAsync(uploadJob, job =>
                        {
                            job.JobStatus = JobStatus.Failed; // will show error instead of stop -follow on message will remove job.
                            job.ControlStatus = ControlStatus.Resume;
                        });
                        Log.Debug("RcloneProcess Exited UploadJob Failed ProcessId:{JobProcessId} Exitcode:{ExitCode} Eventcode:{EventCode} JobStatus:{JobStatus} TotalCount:{TotalImages} UploadCount:{UploadedImages} SourceDir:{SourceDirectory}",
                            uploadJob.JobProcessId, e.ExitCode, uploadJob.EventCode, uploadJob.JobStatus, uploadJob.TotalImages, uploadJob.UploadedImages, uploadJob.SourceDirectory);
                    }

                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in RcloneProcess_UploadCompleted");
            }
        }

        /// <summary>
        /// Copies rclone progress into the job and persists it on every report; errors are logged
        /// so the async void handler never throws.
        /// </summary>
        private async void RcloneProcess_ProgressChanged(object? sender, UploadProgress e)
        {
            try
            {
                if (sender is RcloneProcess process && process.UploadJob is UploadJob uploadJob)
                {
                    await UpdateUploadJobStateAsync(uploadJob, job =>
                    {
                        // Bytes per second times 8 gives bits, divided by one million gives
                        // megabits: 2,500,000 B/s becomes 20 Mb/s.
                        job.SpeedMbps = e.BytesPerSecond * 8 / 1e6;   // bytes/sec → Mb/sec
                        job.Eta = e.ETA;                             // seconds remaining
                        // This progress value is replaced by the S3-derived count when the job
                        // completes successfully.
                        job.UploadedImages = e.Transfers;             // file counter if you show it
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in RcloneProcess_ProgressChanged");
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Managed disposal only stops the scheduler and status tasks; running rclone processes and
        /// messenger registrations are not touched here.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Set before StopScheduler so StartScheduler and
                    // StartInitialStatusSynchronization refuse to start work during shutdown.
                    disposed = true;
                    // dispose managed state (managed objects)
                    // do not unregister singleton messages maintained for the app lifetime.
                    StopScheduler();
                }

                disposed = true;  // Set to true after stopping scheduler in dispose()
            }
        }
        /// <summary>
        /// Standard dispose pattern; a second call does nothing because disposed is already true.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Scheduler Lifecycle
        /// <summary>
        /// Starts the scheduler loop once; does nothing after dispose or while a loop (or its stop)
        /// still owns _schedulerCts.
        /// </summary>
        private void StartScheduler()
        {
            CancellationToken token;

            lock (_schedulerLifecycle)
            {
                // _schedulerCts is cleared only when a stop finishes, so a restart during a
                // pending stop is refused.
                if (disposed || _schedulerCts != null) return;

                _schedulerStopping = false;
                _schedulerCts = new CancellationTokenSource();
                token = _schedulerCts.Token;
                // Task.Run keeps the loop off the caller's thread; the captured token lets
                // StopScheduler end it.
                _schedulerTask = Task.Run(() => RunSchedulerAsync(token));
            }
        }

        /// <summary>
        /// Cancels the scheduler loop and every tracked status task, then waits at most 2 s; a stop
        /// that takes longer continues in the background and keeps ownership of the fields until it
        /// finishes.
        /// </summary>
        public void StopScheduler()
        {
            CancellationTokenSource cts;
            List<Task> tasks;
            Task stopTask;

            lock (_schedulerLifecycle)
            {
                // Nothing to stop if the scheduler never started or a stop has already finished.
                if (_schedulerCts == null) return;
                // The first caller creates the stop task; later callers wait on the same one
                // instead of cancelling again.
                if (_schedulerStopTask == null)
                {
                    _schedulerStopping = true;
                    cts = _schedulerCts;
                    // The task list is copied under the lock so later additions are not awaited;
                    // none are added because _schedulerStopping blocks new status tasks from this
                    // point.
                    tasks = _initialStatusTasks.ToList();
                    if (_schedulerTask != null) tasks.Add(_schedulerTask);
                    if (_statusSyncTask != null) tasks.Add(_statusSyncTask);
                    _schedulerStopTask = Task.Run(() => FinishSchedulerStopAsync(cts, tasks));
                }
                // Read under the lock so the wait below uses the stop task even if another caller
                // created it.
                stopTask = _schedulerStopTask;
            }

            // Shutdown gets only a short bounded wait. Rclone may still receive the
            // later forced kill, while close remains responsive if the OS stalls.
            try
            {
                // Blocks the calling thread; the timeout keeps shutdown from hanging on a stuck
                // status call.
                stopTask.WaitAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            }
            catch (TimeoutException)
            {
                // The stop task keeps running, and FinishSchedulerStopAsync still releases the
                // fields when it ends.
                Log.Warning("Upload scheduler/status synchronization still stopping; retaining ownership until exit.");
            }
        }

        /// <summary>
        /// Cancels the token, awaits every owned task, and only then releases the scheduler fields,
        /// so a new scheduler cannot start while old tasks still run.
        /// </summary>
        private async Task FinishSchedulerStopAsync(
            CancellationTokenSource cts,
            List<Task> tasks)
        {
            try
            {
                // Cancellation runs registered callbacks, which may throw; that must not skip the
                // awaiting below.
                cts.Cancel();
            }
            catch (Exception ex)
            {
                // Never let a user cancellation callback prevent observation of the
                // owned scheduler/status tasks. The owned jobs themselves still pause.
                Log.Error(ex, "Upload scheduler cancellation callback failed; still observing owned tasks");
            }

            try
            {
                // Cancellation exceptions are expected after Cancel; any other failure of an owned
                // task is logged, not rethrown.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // Expected shutdown signal.
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error stopping upload scheduler/status synchronization");
            }
            finally
            {
                lock (_schedulerLifecycle)
                {
                    // The fields are cleared only if they still belong to this stop's token
                    // source.
                    if (ReferenceEquals(_schedulerCts, cts))
                    {
                        _schedulerTask = null;
                        _statusSyncTask = null;
                        _initialStatusTasks.Clear();
                        _schedulerCts = null;
                        _schedulerStopTask = null;
                    }
                    // Disposed under the lock after every owner of its token has finished.
                    cts.Dispose();
                }
            }
        }

        /// <summary>
        /// Starts a status post for a job that just completed, using the scheduler token so a stop
        /// can cancel it; returns a completed task when the scheduler is not running, stopping or
        /// disposed.
        /// </summary>
        private Task StartInitialStatusSynchronization(UploadJob job)
        {
            CancellationToken ct;

            lock (_schedulerLifecycle)
            {
                // Checked under the same lock StopScheduler uses, so a task is either recorded
                // before the stop copies the list or not started at all.
                if (_schedulerCts == null || _schedulerStopping || disposed) return Task.CompletedTask;

                // Finished tasks are dropped here so the set holds only live work.
                _initialStatusTasks.RemoveWhere(t => t.IsCompleted);
                ct = _schedulerCts.Token;
                // Runs through the same semaphore as the periodic pass, so a job is never posted
                // by both at once; the revalidation inside then skips the one that comes second.
                var task = Task.Run(() => SynchronizeCompletedStatusAsync(job, ct));
                _initialStatusTasks.Add(task);
                return task;
            }
        }

        /// <summary>
        /// Starts one status pass per tick at most, and none while the previous pass is still
        /// running.
        /// </summary>
        private void StartStatusSynchronizationPass(CancellationToken ct)
        {
            lock (_schedulerLifecycle)
            {
                if (_schedulerCts == null || _schedulerStopping || disposed || ct.IsCancellationRequested) return;
                // A long pass (many jobs or slow retries) makes the following ticks skip instead
                // of stacking passes.
                if (_statusSyncTask is { IsCompleted: false }) return;

                // The loop's token is passed on, so a stop cancels the pass between or within
                // jobs.
                _statusSyncTask = Task.Run(() => RunStatusSynchronizationPassAsync(ct));
            }
        }

        /// <summary>
        /// Posts status for every job that is due, oldest end time first, one at a time; failures
        /// are logged and the jobs stay pending for a later pass.
        /// </summary>
        private async Task RunStatusSynchronizationPassAsync(CancellationToken ct)
        {
            try
            {
                // Selection runs on the UI thread because IsStatusSynchronizationDue reads
                // JobsCollection; nulls sort first, so jobs without an end time go before dated
                // ones.
                var jobs = await OnUiAsync(() => JobsCollection
                    .Where(IsStatusSynchronizationDue)
                    .OrderBy(j => j.ProcessEndTime)
                    .ThenBy(j => j.CreatedOn)
                    .ToList());

                // Each job is rechecked inside SynchronizeCompletedStatusAsync, since it may have
                // been deleted or posted since the selection.
                foreach (var job in jobs)
                {
                    ct.ThrowIfCancellationRequested();
                    await SynchronizeCompletedStatusAsync(job, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cooperative shutdown; the next launch re-reads LiteDB.
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Upload completion status recovery pass failed");
            }
        }

        /// <summary>
        /// A job is due when it is still listed, Completed, not yet posted, has a full count, has
        /// valid identifiers and its retry time, if any, has passed; it must be called on the UI
        /// thread.
        /// </summary>
        private bool IsStatusSynchronizationDue(UploadJob job)
        {
            return JobsCollection.Contains(job) &&
                   job.JobStatus == JobStatus.Completed &&
                   !job.IsStatusUpdated &&
                   job.UploadedImages >= job.TotalImages &&
                   StatusConfigurationError(job) is null &&
                   (!job.NextStatusRetryAtUtc.HasValue || job.NextStatusRetryAtUtc.Value.ToUniversalTime() <= DateTime.UtcNow);
        }

        /// <summary>
        /// Returns the first reason a job cannot have its status posted, or null when it can; these
        /// jobs are never retried until their data changes.
        /// </summary>
        private static string? StatusConfigurationError(UploadJob job)
        {
            // All-storage is a full recovery/count pass, not an individual event
            // upload. Unknown identifiers or types need operator remediation.
            if (job.EventCode == "All") return "Upload All does not update individual event status";
            // A missing, zero or negative EventID cannot address the status update.
            if (!job.EventID.HasValue || job.EventID <= 0) return "Missing or nonpositive EventID";
            if (string.IsNullOrWhiteSpace(job.MainEventID) || string.IsNullOrWhiteSpace(job.EventCode))
                return "Missing event lookup identifiers";
            // Any other upload type value is rejected; the three listed are the only ones the
            // posting code handles.
            if (job.UploadType is not (UploadType.LowRes or UploadType.HiRes or UploadType.Both))
                return "Unsupported upload type";
            return null;
        }

        /// <summary>
        /// Posts the completion status of one job under the static semaphore, with the retry
        /// pipeline, and records the outcome in LiteDB: success sets IsStatusUpdated, failure sets
        /// a retry time 60 s ahead.
        /// </summary>
        private async Task<StatusSyncResult> SynchronizeCompletedStatusAsync(UploadJob job, CancellationToken ct)
        {
            var acquired = false;
            try
            {
                // Waiting observes the token, so a stop does not leave a task parked on the
                // semaphore.
                await statusSemphore.WaitAsync(ct).ConfigureAwait(false);
                acquired = true;

                // Revalidate after acquiring the exclusive API lane.
                var initiallyDue = await OnUiAsync(() => IsStatusSynchronizationDue(job));
                // Another caller may have posted, deleted or failed the job while this one waited.
                if (!initiallyDue)
                {
                    // The reason is logged only; no state is changed for a skipped job.
                    var skipReason = await OnUiAsync(() => StatusConfigurationError(job));
                    Log.Debug(
                        "Skipping completion status: {Reason} Job:{JobId} Event:{EventId} Session:{SessionId}",
                        skipReason ?? "Job deleted, incomplete, already synchronized, or not due",
                        job.UploadJobId,
                        job.EventID,
                        job.SessionId);
                    return StatusSyncResult.Skipped;
                }

                bool posted;
                try
                {
                    // Every attempt, including retries, builds a fresh request on the UI and
                    // rechecks the job, so a retry never posts for a job that stopped being due.
                    posted = await _retryPipeline.ExecuteAsync(async token =>
                    {
                        token.ThrowIfCancellationRequested();

                        // The request is captured on the UI thread; the API calls below run
                        // without touching the job.
                        var request = await OnUiAsync(() =>
                        {
                            if (!IsStatusSynchronizationDue(job)) return null;

                            // One completed physical job is authoritative for its immutable
                            // session/event/type. Suppress same-session duplicates without
                            // hiding deliberate users starting the next session's upload.
                            var postedSiblingExists =
                                JobsCollection.Any(x => x.IsStatusUpdated &&
                                                       x.UploadType == UploadType.HiRes &&
                                                       x.SessionId == job.SessionId &&
                                                       x.EventID == job.EventID &&
                                                       x.MainEventID == job.MainEventID &&
                                                       x.EventCode == job.EventCode);
                            // EventID is non-null here because IsStatusSynchronizationDue required
                            // a positive value.
                            return new CompletionStatusRequest(
                                job.EventID!.Value,
                                job.MainEventID,
                                job.EventCode,
                                job.UploadType,
                                job.IsActive,
                                postedSiblingExists);
                        });
                        // A job no longer due returns false, which ends with Skipped instead of
                        // Failed.
                        if (request == null) return false;

                        // HiRes and Both jobs always post Available.
                        var finalStatus = (int)ZALDEVIAStatusCode.Available;
                        // A LowRes job alone does not prove the event is complete: if a HiRes job
                        // of the same session was posted, Available is used; otherwise the live
                        // event decides.
                        if (request.UploadType == UploadType.LowRes && !request.ConfirmedHiRes)
                        {
                            var eventResult = await _gfapiClient.GetEvent(
                                request.MainEventId,
                                request.EventCode,
                                token);
                            if (eventResult == null)
                                throw new InvalidOperationException("Completion status lookup returned no event.");

                            // An event already Available stays Available; anything else becomes
                            // MergingImages, so a LowRes completion never downgrades a finished
                            // event.
                            finalStatus = eventResult.ZALDEVIAStatusCode == (int)ZALDEVIAStatusCode.Available
                                ? (int)ZALDEVIAStatusCode.Available
                                : (int)ZALDEVIAStatusCode.MergingImages;
                        }

                        token.ThrowIfCancellationRequested();
                        // Checked again just before the write, because the lookup above may have
                        // taken long.
                        if (!await OnUiAsync(() => IsStatusSynchronizationDue(job))) return false;

                        // The active flag is sent only for active LowRes jobs; null leaves it
                        // unchanged for every other job.
                        var updated = await _gfapiClient.UpdateEventStatus(
                            request.EventId.ToString(),
                            request.UploadType == UploadType.LowRes && request.IsActive ? true : null,
                            finalStatus,
                            cancellationToken: token);
                        // A false result is turned into an exception so the pipeline retries it
                        // like any other failure.
                        if (!updated)
                            throw new InvalidOperationException("Completion status API did not confirm success.");

                        Log.Information("Posted completion status {Status} Job:{JobId} Event:{EventId} Session:{SessionId}",
                            finalStatus, job.UploadJobId, request.EventId, job.SessionId);
                        return true;
                    }, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return StatusSyncResult.Skipped;
                }
                catch (Exception ex)
                {
                    // After the last retry fails, the job waits 60 s: a failure at 12:00:00 UTC
                    // makes it due again at 12:01:00.
                    var retryAt = DateTime.UtcNow.AddSeconds(60);
                    await PersistStatusCheckpointAsync(job, false, retryAt, ct);
                    Log.Error(ex, "Completion status pending; next retry {RetryAtUtc} Job:{JobId} Event:{EventId} Session:{SessionId}",
                        retryAt, job.UploadJobId, job.EventID, job.SessionId);
                    return StatusSyncResult.Failed;
                }

                // False means the job stopped being due during the attempt; nothing is persisted.
                if (!posted) return StatusSyncResult.Skipped;

                // Succeeded only when the checkpoint was written; if the job was deleted
                // meanwhile, the post happened but nothing is recorded.
                return await PersistStatusCheckpointAsync(job, true, null, ct)
                    ? StatusSyncResult.Succeeded
                    : StatusSyncResult.Skipped;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return StatusSyncResult.Skipped;
            }
            catch (Exception ex)
            {
                Log.Error(ex,
                    "Completion status checkpoint failed; leaving pending Job:{JobId} Event:{EventId} Session:{SessionId}",
                    job.UploadJobId,
                    job.EventID,
                    job.SessionId);
                return StatusSyncResult.Failed;
            }
            finally
            {
                // Released only when WaitAsync succeeded, so a cancelled wait does not release a
                // slot it never took.
                if (acquired) statusSemphore.Release();
            }
        }

        /// <summary>
        /// Writes the status outcome to the job and LiteDB on the UI thread, but only while the job
        /// is still due; returns false otherwise, and restores the previous values and rethrows
        /// when the write fails.
        /// </summary>
        private Task<bool> PersistStatusCheckpointAsync(UploadJob job, bool success, DateTime? retryAt, CancellationToken ct)
        {
            return OnUiAsync(() =>
            {
                // Checked inside the UI call so a stop that arrived while this was queued writes
                // nothing.
                ct.ThrowIfCancellationRequested();
                // A job deleted or already posted meanwhile is left as it is.
                if (!IsStatusSynchronizationDue(job)) return false;

                // Kept so the in-memory job can be put back when the database write fails.
                var previousRetryAt = job.NextStatusRetryAtUtc;
                job.IsStatusUpdated = success;
                job.NextStatusRetryAtUtc = retryAt;
                try
                {
                    lock (syncRoot)
                    {
                        // A false Update means no record has this job's id, which is treated as a
                        // failure rather than a saved checkpoint.
                        if (!_liteDbClient.Update(job))
                        {
                            throw new InvalidOperationException(
                                "Upload job checkpoint was not found in LiteDB.");
                        }
                    }
                    return true;
                }
                catch
                {
                    // With the fields restored, the job stays due in memory as before and a later
                    // pass can try again.
                    job.IsStatusUpdated = false;
                    job.NextStatusRetryAtUtc = previousRetryAt;
                    throw;
                }
            });
        }



        #endregion
    }
}
