/*
 * Tests drive the uploader's jobs end to end through the container's UploaderViewModel. Each test
 * starts an UploaderSession, builds event folders on disk and sends UploadJobs through the
 * messenger as Process Photos does. It then waits on job status, the LiteDB record, S3 object
 * listings and the event status read back from the GF API. UploaderSession holds the shared state:
 * scoped settings, globals captured when it is constructed, the IDs of the jobs to clean up and a
 * temp folder. StartAsync must come first; DisposeAsync undoes everything in a fixed order, and
 * concurrency limits of 0 keep jobs Queued until a test raises them.
 */
using System.ComponentModel;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Interfaces;
using DalveTro.Messages;
using DalveTro.Models;
using DalveTro.Rclone;
using DalveTro.ViewModels;

namespace DalveTro.Tests;

/// <summary>
/// The uploader's jobs through the program's own UploaderViewModel (from the container), its
/// scheduler, rclone, the S3 and SMB stand-ins and the GF API stand-in's uploader tenant.
/// </summary>
[Collection("Preferences")]
public class UploaderJobTests
{
    /// <summary>
    /// MakeEvent writes this many photos into each of HiRes, Thumbs and Preview, so for one event
    /// the tests expect 2 × 3 = 6 objects in the low-res bucket and 3 in the hi-res bucket.
    /// </summary>
    private const int Photos = 3;

    [AvaloniaFact]
    public async Task AJobFromALocalFolderLandsInS3AndPostsTheEventStatus()
    {
        // With await using, DisposeAsync runs even after a failed assertion, so jobs, settings and
        // globals are still put back.
        await using var s = await UploaderSession.StartAsync();
        // The event starts as Creating, so reading Available later shows that the jobs' status
        // post changed it.
        await s.SetEventStatus("3001", ZALDEVIAStatusCode.Creating);
        var hookPath = s.UseWebhook();
        // This is set before the jobs are built because NewJob copies IsColorCorrect into each
        // job; the correction-enabled check below depends on it.
        s.Set(x => x.IsColorCorrect, true);
        var (eventDir, eventPath) = s.MakeEvent("3001", Photos);

        var statuses = new List<JobStatus>();
        var (low, hi) = s.SendLikeProcessPhotos(await s.GetEvent("3001"), eventPath, eventDir, Photos);
        // Only changes are recorded, so the initial Queued value is not in the list; the expected
        // sequence is Started then Completed.
        low.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UploadJob.JobStatus)) statuses.Add(low.JobStatus); };
        Assert.Contains(low, s.Vm.JobsCollection);
        // Stored reads LiteDB, so Queued here shows the job was saved as soon as it arrived.
        Assert.Equal(JobStatus.Queued, s.Stored(low).JobStatus);

        // If this times out, the failure message lists both jobs' status, image counts and retry
        // time.
        await s.Until(() => low.IsStatusUpdated && hi.IsStatusUpdated, 60, low, hi);

        Assert.Equal([JobStatus.Started, JobStatus.Completed], statuses);
        foreach (var job in new[] { low, hi })
        {
            var stored = s.Stored(job);
            Assert.Equal((JobStatus.Completed, Photos, true), (stored.JobStatus, stored.UploadedImages, stored.IsStatusUpdated));
            Assert.True(stored.ProcessEndTime >= stored.ProcessStartTime);
            Assert.Equal(1.0, job.Progress);
        }

        // Thumbs and Preview together give 2 × Photos objects under the event path.
        Assert.Equal(2 * Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.LowResAwsBucket, eventPath)).Count());
        Assert.Equal(Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.HiResAwsBucket, eventPath)).Count());
        // Both upload types finished and posted, so the event becomes Available, unlike the
        // low-res-only case, which ends as MergingImages.
        Assert.Equal((int)ZALDEVIAStatusCode.Available, (await s.GetEvent("3001")).ZALDEVIAStatusCode);
        Assert.True((await ServiceHelper.GetRequiredService<GFCorrectionApiClient>().GetCorrectionEnabledAsync(eventPath))?.Enabled);

        // The webhook is posted after the status, one per upload type (waited for up to 15 s).
        var hooks = new List<string>();
        // This polls every 100 ms, up to 150 tries, and stops as soon as two hooks from this
        // session's path have been received.
        for (var tries = 0; hooks.Count < 2 && tries < 150; tries++)
        {
            await Task.Delay(100);
            // The received-hooks endpoint returns every hook. Only this session's path is kept,
            // each Body string is parsed as JSON, and Order sorts the results so arrival order
            // does not matter.
            hooks = (await UploaderSession.Http.GetFromJsonAsync<List<JsonElement>>($"{UploaderSession.BaseUrl}/hooks/_received"))!
                .Where(h => h.GetProperty("Path").GetString() == hookPath)
                .Select(h => JsonDocument.Parse(h.GetProperty("Body").GetString()!).RootElement)
                .Select(b => $"{b.GetProperty("MainEventCode")} {b.GetProperty("EventCode")} {b.GetProperty("UploadType")}").Order().ToList();
        }
        // The sorted order puts HiRes before LowRes.
        Assert.Equal(["UPLOAD26 3001 HiRes", "UPLOAD26 3001 LowRes"], hooks);
    }

    [AvaloniaFact]
    public async Task ProcessPhotosOnTheSambaShareCopiesTheEventThereAndItsJobsUploadFromIt()
    {
        await using var s = await UploaderSession.StartAsync();
        await s.SetEventStatus("3002", ZALDEVIAStatusCode.Creating);
        // The share host, name and credentials come from DALVETRO_SMB_* environment variables; the
        // folder name carries Run so sessions do not share files.
        s.UseShare();
        // With both queue flags on, one Process run yields a LowRes and a HiRes job.
        s.Set(x => x.SelectedPhotoStorageMode, PhotoStorageMode.NetworkShare).Set(x => x.ProcessPhotoStagingFolder, Path.Combine(s.Temp.Path, "staging"))
            .Set(x => x.IsQueueLowRes, true).Set(x => x.IsQueueHiRes, true);
        (Global.TenantID, Global.AppType) = ("T300", ZALDEVIAAppType.Standard);
        var photos = Directory.CreateDirectory(Path.Combine(s.Temp.Path, "card")).FullName;
        // Each photo gets its own colour (40, 80, 120 for i = 1..3), so the images differ.
        for (var i = 1; i <= Photos; i++)
            File.WriteAllBytes(Path.Combine(photos, $"IMG_{i}.jpg"), TestImages.Jpeg(new SkiaSharp.SKColor((byte)(i * 40), 80, 120)));

        var vm = TestApp.Get<ProcessPhotosViewModel>();
        // The view model comes from the container and can carry state from earlier tests, so it is
        // reset first.
        vm.Reset();
        await vm.EventSelectionVM.RefreshMainEventDataCore();
        Assert.True(vm.EventSelectionVM.SelectMainEvent("UPLOAD26"));
        // EventCode is only set once 3002 has appeared in the loaded list.
        await TestWait.Until(() => vm.EventSelectionVM.EventsCollection.Any(e => e.EventCode == "3002"));
        await vm.AddFolders([photos]);
        (vm.PhotoGrapherNo, vm.IngestorInitials, vm.EventCode) = ("1234", "ut", "3002");
        var before = s.Vm.JobsCollection.ToList();
        await TestWait.AnsweringTheDialog(vm.ProcessCommand.ExecuteAsync(null));

        // Queued to read the event from its path on the share.
        const string eventPath = "Events/T300/UPLOAD26/3002";
        // Except(before) keeps only the jobs this Process run added. Track registers them so
        // dispose removes them from the list and LiteDB.
        var jobs = s.Vm.JobsCollection.Except(before).ToList();
        s.Track(jobs);
        Assert.Equal([UploadType.LowRes, UploadType.HiRes], jobs.Select(j => j.UploadType));
        Assert.All(jobs, j => Assert.Equal((PhotoStorageMode.NetworkShare, eventPath), (j.SourceStorageMode, j.SourceDirectory)));
        // The spread turns the list into the params array used in the failure message.
        await s.Until(() => jobs.All(j => j.IsStatusUpdated), 60, [.. jobs]);

        Assert.All(jobs, job => Assert.Equal(Photos, s.Stored(job).UploadedImages));
        Assert.Equal(2 * Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.LowResAwsBucket, eventPath)).Count());
        Assert.Equal(Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.HiResAwsBucket, eventPath)).Count());
        Assert.Equal((int)ZALDEVIAStatusCode.Available, (await s.GetEvent("3002")).ZALDEVIAStatusCode);
    }

    /// <summary>Through the job's row on the real page too: its colours, and its delete button once it is done.</summary>
    [AvaloniaFact]
    public async Task PauseAndRequeueChangeTheStoredJobAndTheDoneRowIsDeleted()
    {
        // Both job limits are 0, so the job stays Queued for the first pause and requeue.
        await using var s = await UploaderSession.StartAsync(maxHiResJobs: 0, maxLowResJobs: 0);
        // Twelve 1 MiB (1 << 20 bytes) hi-res files copied one photo at a time give the copy time
        // to be paused mid-run.
        s.Set(x => x.MaxConcurrentHiResUploadPhotos, 1);
        var view = s.ShowPage();
        // Single throws if the page holds more than one matching control, so the page may show
        // only one job row; this is why the job below uses lowRes: false.
        T Row<T>(string? name = null) where T : Control => view.GetVisualDescendants().OfType<T>().Single(c => name == null || c.Name == name);
        var (eventDir, eventPath) = s.MakeEvent("3003", 12, photoBytes: 1 << 20);
        var (_, hi) = s.SendLikeProcessPhotos(await s.GetEvent("3003"), eventPath, eventDir, 12, lowRes: false);

        // Queued (the limit is 0): pause all, then requeue the row.
        await s.Vm.PauseJobsCommand.ExecuteAsync(null);
        Assert.Equal((JobStatus.Paused, ControlStatus.Resume), (s.Stored(hi).JobStatus, s.Stored(hi).ControlStatus));
        // RunJobs flushes pending UI-thread work so bindings have updated the row's classes before
        // they are read.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Warning", Row<ProgressBar>().Classes);
        Assert.False(Row<Button>("btnGridDelete").IsVisible);
        await s.Vm.QueueJobCommand.ExecuteAsync(hi);
        Assert.Equal((JobStatus.Queued, ControlStatus.Start), (s.Stored(hi).JobStatus, s.Stored(hi).ControlStatus));

        // Running: pausing stops rclone and stores the job paused; requeued, it runs to the end.
        // Pause all is pressed as soon as the row shows Started, before the copy can finish.
        System.Diagnostics.Process? rclone = null;
        Task? pause = null;
        hi.PropertyChanged += (_, e) =>
        {
            // The rclone != null guard makes the handler act only on the first change to Started.
            if (e.PropertyName != nameof(UploadJob.JobStatus) || hi.JobStatus != JobStatus.Started || rclone != null) return;
            rclone = System.Diagnostics.Process.GetProcessById(hi.JobProcessId!.Value);
            // The pause is queued on the UI thread instead of running inside the property-change
            // notification.
            Dispatcher.UIThread.Post(() => pause = s.Vm.PauseJobsCommand.ExecuteAsync(null));
        };
        // Raising the limit from 0 is what lets the scheduler start the job.
        s.Set(x => x.MaxConcurrentHiResUploadJobs, 1);
        await TestWait.Until(() => pause is { IsCompleted: true }, 30);
        // Awaiting the completed task rethrows any exception from the pause command.
        await pause!;
        var paused = s.Stored(hi);
        Assert.Equal((JobStatus.Paused, ControlStatus.Resume), (paused.JobStatus, paused.ControlStatus));
        // The rclone process must exit within 10 s, which shows that pausing stopped it.
        Assert.True(rclone!.WaitForExit(10_000));

        await s.Vm.QueueJobCommand.ExecuteAsync(hi);
        // Requeueing clears ProcessStartTime, so the job starts fresh.
        Assert.Null(s.Stored(hi).ProcessStartTime);
        await TestWait.Until(() => hi.JobStatus == JobStatus.Completed, 60);
        Assert.Equal((JobStatus.Completed, 12), (s.Stored(hi).JobStatus, s.Stored(hi).UploadedImages));

        Dispatcher.UIThread.RunJobs();
        Assert.Contains("Success", Row<Label>().Classes);
        Assert.Contains("Success", Row<ProgressBar>().Classes);
        Assert.DoesNotContain("Warning", Row<ProgressBar>().Classes);
        var delete = Row<Button>("btnGridDelete");
        Assert.True(delete.IsVisible);
        // This runs the button's command with its bound parameter, as a click does.
        delete.Command!.Execute(delete.CommandParameter);
        await TestWait.Until(() => s.Vm.JobsCollection.Count == 0);
        // Deleting the row removes the job from LiteDB too.
        Assert.Null(s.Db.FindById(hi.UploadJobId));
    }

    [AvaloniaFact]
    public async Task TheSchedulerKeepsToEachTypesLimitAndTheMenuBadgeFollowsTheJobs()
    {
        // With both limits at 0, all three jobs stay queued and the badge reports events waiting.
        await using var s = await UploaderSession.StartAsync(maxHiResJobs: 0, maxLowResJobs: 0);
        // The badge is the nav menu item whose target page is the uploader.
        var badge = ServiceHelper.GetRequiredService<MainViewModel>().NavMenuItems.Single(i => i.TargetPage == nameof(UploaderViewModel));
        var (eventDir, eventPath) = s.MakeEvent("3003", Photos);
        var ev = await s.GetEvent("3003");
        var (first, hi) = s.SendLikeProcessPhotos(ev, eventPath, eventDir, Photos);
        var (second, _) = s.SendLikeProcessPhotos(ev, eventPath, eventDir, Photos, hiRes: false);
        await TestWait.Until(() => badge.RightIconTooltip == "Events need to be uploaded");

        var mostLowResAtOnce = 0;
        var uploadingShown = false;
        // The |= latches the flag, so a brief "Uploading...." tooltip is still recorded after it
        // changes.
        PropertyChangedEventHandler onBadge = (_, _) => uploadingShown |= badge.RightIconTooltip == "Uploading....";
        badge.PropertyChanged += onBadge;
        // On any change to either low-res job, the number of low-res jobs in Started is counted
        // and the highest count is kept.
        foreach (var job in new[] { first, second })
            job.PropertyChanged += (_, _) => mostLowResAtOnce = Math.Max(mostLowResAtOnce,
                s.Vm.JobsCollection.Count(j => j.UploadType == UploadType.LowRes && j.JobStatus == JobStatus.Started));
        // A limit of 1 lets the two low-res jobs run, one after the other.
        s.Set(x => x.MaxConcurrentLowResUploadJobs, 1);
        await TestWait.Until(() => first.JobStatus == JobStatus.Completed && second.JobStatus == JobStatus.Completed, 60);
        Assert.Equal(1, mostLowResAtOnce);
        // The second job's start is not before the first job's end, so they never overlapped.
        Assert.True(second.ProcessStartTime >= first.ProcessEndTime);
        // No HiRes slot: the HiRes job of the same event waits, and the badge says so.
        Assert.Equal(JobStatus.Queued, hi.JobStatus);
        await TestWait.Until(() => badge.RightIconTooltip == "Events need to be uploaded");

        s.Set(x => x.MaxConcurrentHiResUploadJobs, 1);
        await TestWait.Until(() => hi.JobStatus == JobStatus.Completed, 60);
        // The badge's last state, once every job is done.
        await TestWait.Until(() => badge.RightIconTooltip == "All Completed. Nothing to upload");
        badge.PropertyChanged -= onBadge;
        Assert.True(uploadingShown);
    }

    [AvaloniaFact]
    public async Task AStatusPostWaitsForItsRetryTimeAndIsThenPosted()
    {
        await using var s = await UploaderSession.StartAsync();
        await s.SetEventStatus("3002", ZALDEVIAStatusCode.Creating);
        var ev = await s.GetEvent("3002");
        // A completed low-res upload whose status post failed earlier: due again in an hour.
        var job = s.NewJob(UploadType.LowRes, ev, $"Events/T300/UPLOAD26-{s.Run}/3002", s.Temp.Path, Photos);
        job.JobStatus = JobStatus.Completed;
        job.UploadedImages = Photos;
        job.ProcessEndTime = DateTime.Now;
        // The job is already Completed, so only its status post is left; it is not due for another
        // hour.
        job.NextStatusRetryAtUtc = DateTime.UtcNow.AddHours(1);
        s.Send(job);

        await Task.Delay(2500); // two scheduler ticks
        Assert.False(s.Stored(job).IsStatusUpdated);
        // Still Creating, so no post was made before the retry time.
        Assert.Equal((int)ZALDEVIAStatusCode.Creating, (await s.GetEvent("3002")).ZALDEVIAStatusCode);

        // The test changes the instance it sent; the wait below relies on the uploader reading and
        // updating that same object.
        job.NextStatusRetryAtUtc = DateTime.UtcNow.AddSeconds(-1);
        await TestWait.Until(() => job.IsStatusUpdated, 30);
        Assert.True(s.Stored(job).IsStatusUpdated);
        // A successful post clears the retry time.
        Assert.Null(s.Stored(job).NextStatusRetryAtUtc);
        // Low-res only, with no HiRes post: the event is marked as merging.
        Assert.Equal((int)ZALDEVIAStatusCode.MergingImages, (await s.GetEvent("3002")).ZALDEVIAStatusCode);
    }

    [AvaloniaFact]
    public async Task CompletedJobsOlderThanTwoDaysAreRemoved()
    {
        await using var s = await UploaderSession.StartAsync();
        // Done builds a completed, posted HiRes job whose end time lies hoursAgo in the past, and
        // sends it.
        UploadJob Done(double hoursAgo)
        {
            var job = s.NewJob(UploadType.HiRes, null, "Events/Old", s.Temp.Path, Photos);
            job.JobStatus = JobStatus.Completed;
            job.UploadedImages = Photos;
            job.IsStatusUpdated = true;
            job.ProcessEndTime = DateTime.Now.AddHours(-hoursAgo);
            return s.Send(job);
        }

        // 49 h is past the two-day (48 h) limit and 47 h is within it, so only the first is
        // removed.
        var old = Done(49);
        var recent = Done(47);
        // The uploader removes it on its own; the test only waits.
        await TestWait.Until(() => !s.Vm.JobsCollection.Contains(old));
        Assert.Null(s.Db.FindById(old.UploadJobId));
        Assert.Contains(recent, s.Vm.JobsCollection);
        Assert.NotNull(s.Db.FindById(recent.UploadJobId));
    }

    [AvaloniaFact]
    public async Task ResyncAllStorageQueuesTheEventsFolderWhenTheListIsEmpty()
    {
        // Limits of 0 keep the resync jobs Queued while their fields are checked.
        await using var s = await UploaderSession.StartAsync(maxHiResJobs: 0, maxLowResJobs: 0);
        Assert.Empty(s.Vm.JobsCollection);
        // Local folder mode points at the temp folder, so the resync reads <temp>/Events.
        s.Set(x => x.SelectedPhotoStorageMode, PhotoStorageMode.LocalFolder).Set(x => x.PhotoStorageFolder, s.Temp.Path);
        // The resync's filters look one folder below Events/ for HiRes, Thumbs and Preview.
        var (_, eventPath) = s.MakeEvent("3001", Photos, eventPath: $"Events/UT{s.Run}");

        await TestWait.AnsweringTheDialog(s.Vm.QueueJobsCommand.ExecuteAsync(null));

        var jobs = s.Vm.JobsCollection.ToList();
        s.Track(jobs);
        Assert.Equal([UploadType.LowRes, UploadType.HiRes], jobs.Select(j => j.UploadType));
        // A resync job covers the whole Events folder, with EventCode "All" instead of a single
        // event.
        Assert.All(jobs, j => Assert.Equal(("All", JobStatus.Queued, Path.Combine(s.Temp.Path, "Events")), (j.EventCode, s.Stored(j).JobStatus, j.SourceDirectory)));
        Assert.Equal($"gfevents:{Global.HiResAwsBucket}/Events/", jobs[1].DestDirectory);
        // TotalImages is filled in after queueing, so this waits until both jobs count Photos.
        await TestWait.Until(() => jobs.All(j => s.Stored(j).TotalImages == Photos));

        // Run: only the photos of the folder's events are copied, under the same paths.
        s.Set(x => x.MaxConcurrentHiResUploadJobs, 1).Set(x => x.MaxConcurrentLowResUploadJobs, 1);
        await TestWait.Until(() => jobs.All(j => j.JobStatus == JobStatus.Completed), 60);
        Assert.Equal(2 * Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.LowResAwsBucket, eventPath)).Count());
        Assert.Equal(Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.HiResAwsBucket, eventPath)).Count());
        // Resync jobs finish without posting an event status.
        Assert.All(jobs, j => Assert.False(j.IsStatusUpdated));
    }
}

/// <summary>
/// The container's uploader, started as log-in starts it, against the stand-in's uploader tenant
/// (AreaRoutes.Uploader.cs); on dispose the scheduler stops, the jobs made here leave LiteDB and
/// the list, and the settings return.
/// </summary>
internal sealed class UploaderSession : IAsyncDisposable
{
    /// <summary>
    /// Used as the main event ID both for reading events and for the jobs NewJob builds.
    /// </summary>
    public const string MainEventId = "513";
    /// <summary>
    /// A single HttpClient is shared by all sessions, used to read received hooks.
    /// </summary>
    public static readonly HttpClient Http = new();
    /// <summary>
    /// GetLeftPart(Authority) keeps the scheme, host and port of GfApiUrl and drops its path.
    /// </summary>
    public static string BaseUrl => new Uri(Global.GfApiUrl!).GetLeftPart(UriPartial.Authority);

    public UploaderViewModel Vm { get; } = ServiceHelper.GetRequiredService<UploaderViewModel>();
    public LiteDbClient<UploadJob> Db { get; } = ServiceHelper.GetRequiredService<LiteDbClient<UploadJob>>();
    public GFApiClient Api { get; } = ServiceHelper.GetRequiredService<GFApiClient>();
    public S3Helper S3 { get; } = ServiceHelper.GetRequiredService<S3Helper>();
    /// <summary>
    /// The first 8 hex characters of a new GUID; they go into event paths, file names, the webhook
    /// path and the share folder, so sessions do not collide.
    /// </summary>
    public string Run { get; } = Guid.NewGuid().ToString("N")[..8];
    public TempDir Temp { get; } = new();

    /// <summary>
    /// IDs of the jobs sent or tracked here, each deleted from LiteDB on dispose.
    /// </summary>
    private readonly List<Guid> _jobs = [];
    /// <summary>
    /// When this is null, dispose signs out; otherwise it loads the partner again with this key.
    /// </summary>
    private readonly string? _apiKey;
    /// <summary>
    /// Captured at construction, before StartAsync changes IsGalriRio and AppType, and restored on
    /// dispose.
    /// </summary>
    private readonly (bool, string?, ZALDEVIAAppType) _globals = (Global.IsGalriRio, Global.TenantID, Global.AppType);
    private readonly SettingsScope _settings = new();
    /// <summary>
    /// Set only by ShowPage; dispose closes it if present.
    /// </summary>
    private Window? _window;

    private UploaderSession() => _apiKey = Api.ApiKey;

    public static async Task<UploaderSession> StartAsync(int maxHiResJobs = 2, int maxLowResJobs = 2)
    {
        // Services a log-in left running stop first, awaited, as the log-out button stops them
        // (nothing to do on the welcome page), so no late stop reaches this session's scheduler.
        await ServiceHelper.GetRequiredService<MainWindowViewModel>().ResetToWelcome();

        var session = new UploaderSession();
        // Going through the session's Set means dispose restores each earlier value.
        session.Set(x => x.MaxConcurrentHiResUploadJobs, maxHiResJobs).Set(x => x.MaxConcurrentLowResUploadJobs, maxLowResJobs)
            .Set(x => x.MaxConcurrentHiResUploadPhotos, 4).Set(x => x.MaxConcurrentLowResUploadPhotos, 4).Set(x => x.IsColorCorrect, false);
        Global.IsGalriRio = false;
        await session.Api.GetPartner("upload-key-0003");
        // As log-in tells the uploader the partner's type (a Lite partner logged in before would leave it combined).
        Global.AppType = ZALDEVIAAppType.Standard;
        ServiceHelper.GetRequiredService<IMessenger>().Send(new PartnerDataUpdatedMessage());
        // The view model is initialized last, after the limits, the partner and the app type are
        // in place.
        await session.Vm.InitializeAsync();
        return session;
    }

    /// <summary>A setting for this session; the earlier value returns on dispose.</summary>
    public UploaderSession Set<T>(Expression<Func<ISettingsService, T>> setting, T value)
    {
        _settings.Set(setting, value);
        // Returning the session allows calls to be chained.
        return this;
    }

    /// <summary>The uploader's own page, shown in a window that closes on dispose.</summary>
    public UploaderView ShowPage()
    {
        var view = new UploaderView { DataContext = Vm };
        _window = new Window { Content = view, Width = 1200, Height = 700 };
        _window.Show();
        return view;
    }

    public async Task<Event> GetEvent(string eventCode) =>
        await Api.GetEvent(MainEventId, eventCode) ?? throw new InvalidOperationException($"No event {eventCode}");

    public async Task SetEventStatus(string eventCode, ZALDEVIAStatusCode status) =>
        Assert.True(await Api.UpdateEventStatus((await GetEvent(eventCode)).EventID.ToString(), null, (int)status));

    /// <summary>A webhook path of this session's own; the webhook is on for both upload types.</summary>
    public string UseWebhook()
    {
        // The trailing slash and Run make the path unique; received hooks are filtered by it.
        var path = $"catch/b1-jobs/{Run}/";
        Set(x => x.WebHookUrl, $"{BaseUrl}/hooks/{path}").Set(x => x.WebHookIsLowRes, true).Set(x => x.WebHookIsHiRes, true);
        // Dispose restores this flag from the captured globals.
        Global.IsGalriRio = true;
        return path;
    }

    /// <summary>The samba share of the stand-ins, in a folder of this session's own.</summary>
    public void UseShare()
    {
        // The null-forgiving operator yields null when a variable is unset.
        static string Env(string name) => Environment.GetEnvironmentVariable("DALVETRO_SMB_" + name)!;
        Set(x => x.PhotoStorageServer, Env("HOST")).Set(x => x.PhotoStorageShareName, Env("SHARE")).Set(x => x.PhotoStorageShareFolder, $"b1-jobs-{Run}")
            .Set(x => x.PhotoStorageUsername, Env("USER")).Set(x => x.PhotoStoragePassword, Env("PASSWORD"));
    }

    /// <summary>An event folder as Process Photos leaves it: &lt;temp&gt;/Events/&lt;tenant&gt;/&lt;main event&gt;/&lt;event&gt;/{HiRes,Thumbs,Preview}.</summary>
    public (string eventDir, string eventPath) MakeEvent(string eventCode, int photos, int photoBytes = 0, string? eventPath = null)
    {
        // By default the path lies under tenant T300 and a main event folder carrying Run, e.g.
        // Events/T300/UPLOAD26-<run>/3001.
        eventPath ??= $"Events/T300/UPLOAD26-{Run}/{eventCode}";
        var eventDir = Path.Combine(Temp.Path, eventPath);
        foreach (var sub in new[] { "HiRes", "Thumbs", "Preview" })
        {
            Directory.CreateDirectory(Path.Combine(eventDir, sub));
            for (var i = 1; i <= photos; i++)
            {
                // With photoBytes above 0, only HiRes files get the raw byte pattern, which varies
                // with i, so each file differs; Thumbs and Preview always get JPEGs.
                var bytes = photoBytes > 0 && sub == "HiRes"
                    ? Enumerable.Range(0, photoBytes).Select(b => (byte)(b * 31 + i)).ToArray()
                    : TestImages.Jpeg(new SkiaSharp.SKColor((byte)(i * 40), 80, 120));
                // Names carry Run, the event code and a 4-digit index, e.g. i = 7 gives 0007.
                File.WriteAllBytes(Path.Combine(eventDir, sub, $"UT{Run}_{eventCode}_{i:D4}_uploader.jpg"), bytes);
            }
        }

        // The hi-res checks count exactly Photos objects, so this non-photo file must not be
        // uploaded.
        File.WriteAllText(Path.Combine(eventDir, "HiRes", ".DS_Store"), "not a photo");
        return (eventDir, eventPath);
    }

    /// <summary>A job as Process Photos queues it (ProcessPhotosViewModel.QueueUpload).</summary>
    public UploadJob NewJob(UploadType type, Event? ev, string eventPath, string source, int totalImages)
    {
        var job = UploadJob.CreateNew();
        // Without an event, the job gets "9999", main event "UPLOAD26" and IsActive false.
        job.EventCode = ev?.EventCode ?? "9999";
        job.EventPath = eventPath;
        job.EventID = ev?.EventID;
        job.MainEventID = MainEventId;
        job.MainEventCode = ev?.MainEventCode ?? "UPLOAD26";
        job.IsActive = ev?.Active ?? false;
        job.IsColorCorrectEnable = ServiceHelper.GetRequiredService<ISettingsService>().IsColorCorrect;
        job.TotalImages = totalImages;
        job.UploadType = type;
        job.JobStatus = JobStatus.Queued;
        job.ControlStatus = ControlStatus.Start;
        job.SourceDirectory = source;
        // DestDirectory follows the upload type's bucket, while DestHiResDirectory always points
        // at the hi-res bucket.
        job.DestDirectory = $"gfevents:{(type == UploadType.HiRes ? Global.HiResAwsBucket : Global.LowResAwsBucket)}/{eventPath}/";
        job.DestHiResDirectory = $"gfevents:{Global.HiResAwsBucket}/{eventPath}/";
        return job;
    }

    /// <summary>Sends the LowRes and HiRes jobs of one event through the messenger, as Process Photos does.</summary>
    public (UploadJob low, UploadJob hi) SendLikeProcessPhotos(Event ev, string eventPath, string source, int totalImages,
        bool lowRes = true, bool hiRes = true)
    {
        var low = lowRes ? Send(NewJob(UploadType.LowRes, ev, eventPath, source, totalImages)) : null;
        var hi = hiRes ? Send(NewJob(UploadType.HiRes, ev, eventPath, source, totalImages)) : null;
        // When lowRes or hiRes is false, that element is null; callers discard it, as with the
        // underscore patterns.
        return (low!, hi!);
    }

    public UploadJob Send(UploadJob job)
    {
        // The ID is recorded before sending, so dispose deletes the job whatever happens after.
        _jobs.Add(job.UploadJobId);
        ServiceHelper.GetRequiredService<IMessenger>().Send(job);
        return job;
    }

    /// <summary>Jobs the uploader made itself, removed on dispose too.</summary>
    public void Track(IEnumerable<UploadJob> jobs) => _jobs.AddRange(jobs.Select(j => j.UploadJobId));

    /// <summary>
    /// Throws instead of returning null, so a missing record fails with a clear message.
    /// </summary>
    public UploadJob Stored(UploadJob job) => Db.FindById(job.UploadJobId) ?? throw new InvalidOperationException("The job is not stored.");

    /// <summary>TestWait.Until, with the state of the jobs in the failure message.</summary>
    public async Task Until(Func<bool> condition, int timeoutSeconds, params UploadJob[] jobs)
    {
        try
        {
            await TestWait.Until(condition, timeoutSeconds);
        }
        catch (Xunit.Sdk.XunitException ex)
        {
            // Rethrows with a summary of each job appended; the retry time uses the round-trip "O"
            // format.
            throw new Xunit.Sdk.XunitException(ex.Message + " Jobs: " + string.Join("; ", jobs.Select(j =>
                $"{j.UploadType} {j.JobStatus} {j.UploadedImages}/{j.TotalImages} posted={j.IsStatusUpdated} retry={j.NextStatusRetryAtUtc:O}")));
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The window closes first, before its jobs are removed from the list.
        _window?.Close();
        // Only this session's jobs in the list are stopped and removed.
        var mine = Vm.JobsCollection.Where(j => _jobs.Contains(j.UploadJobId)).ToList();
        foreach (var job in mine)
            (job.JobProcess as RcloneProcess)?.Stop();
        // StopScheduler waits for work that needs the UI thread: it must not block this one.
        await Task.Run(Vm.StopScheduler);
        // Jobs leave the list only after the scheduler has stopped.
        foreach (var job in mine)
            Vm.JobsCollection.Remove(job);
        // Every recorded ID is deleted, including jobs that never reached the list.
        foreach (var id in _jobs)
            Db.Delete(id);

        // Settings are restored first, then the globals captured at construction.
        _settings.Dispose();
        (Global.IsGalriRio, Global.TenantID, Global.AppType) = _globals;
        // Restores the API sign-in that was in place when the session was constructed.
        if (_apiKey is null) Api.SignOut();
        else await Api.GetPartner(_apiKey);
        // The temp folder goes last, after rclone and the scheduler have stopped using it.
        Temp.Dispose();
    }
}
