using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Interfaces;
using DalveTro.Messages;
using DalveTro.Models;
using DalveTro.Rclone;
using DalveTro.Services;
using DalveTro.ViewModels;

namespace DalveTro.Tests;

/// <summary>
/// The uploader's jobs through the program's own UploaderViewModel (from the container), its
/// scheduler, rclone, the S3 and SMB stand-ins and the GF API stand-in's uploader tenant.
/// </summary>
[Collection("Preferences")]
public class UploaderJobTests
{
    private const int Photos = 3;

    [AvaloniaFact]
    public async Task AJobFromALocalFolderLandsInS3AndPostsTheEventStatus()
    {
        await using var s = await UploaderSession.StartAsync();
        await s.SetEventStatus("3001", ZALDEVIAStatusCode.Creating);
        var hookPath = s.UseWebhook();
        s.Settings.IsColorCorrect = true;
        var (eventDir, eventPath) = s.MakeEvent(s.Temp.Path, "3001", Photos);

        var statuses = new List<JobStatus>();
        var (low, hi) = s.SendLikeProcessPhotos(await s.GetEvent("3001"), eventPath, eventDir, Photos);
        low.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(UploadJob.JobStatus)) statuses.Add(low.JobStatus); };
        Assert.Contains(low, s.Vm.JobsCollection);
        Assert.Equal(JobStatus.Queued, s.Stored(low).JobStatus);

        await s.Until(() => low.IsStatusUpdated && hi.IsStatusUpdated, 60, low, hi);

        Assert.Equal([JobStatus.Started, JobStatus.Completed], statuses);
        foreach (var job in new[] { low, hi })
        {
            var stored = s.Stored(job);
            Assert.Equal(JobStatus.Completed, stored.JobStatus);
            Assert.Equal(Photos, stored.UploadedImages);
            Assert.True(stored.IsStatusUpdated);
            Assert.True(stored.ProcessEndTime >= stored.ProcessStartTime);
            Assert.Equal(1.0, job.Progress);
        }

        Assert.Equal(2 * Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.LowResAwsBucket, eventPath)).Count());
        Assert.Equal(Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.HiResAwsBucket, eventPath)).Count());
        Assert.Equal((int)ZALDEVIAStatusCode.Available, (await s.GetEvent("3001")).ZALDEVIAStatusCode);
        Assert.True((await ServiceHelper.GetRequiredService<GFCorrectionApiClient>().GetCorrectionEnabledAsync(eventPath))?.Enabled);

        var hooks = await UploaderSession.PollAsync(async () =>
        {
            var received = await UploaderSession.Http.GetFromJsonAsync<List<JsonElement>>($"{UploaderStandIn.BaseUrl}/hooks/_received");
            var mine = received!.Where(h => h.GetProperty("Path").GetString() == hookPath).ToList();
            return mine.Count == 2 ? mine : null;
        });
        Assert.Equal(["HiRes", "LowRes"], hooks
            .Select(h => JsonDocument.Parse(h.GetProperty("Body").GetString()!).RootElement.GetProperty("UploadType").GetString())
            .Order());
    }

    [AvaloniaFact]
    public async Task ProcessPhotosOnTheSambaShareCopiesTheEventThereAndItsJobsUploadFromIt()
    {
        await using var s = await UploaderSession.StartAsync();
        await s.SetEventStatus("3002", ZALDEVIAStatusCode.Creating);
        s.UseShare();
        s.Settings.SelectedPhotoStorageMode = PhotoStorageMode.NetworkShare;
        s.Settings.ProcessPhotoStagingFolder = Path.Combine(s.Temp.Path, "staging");
        s.Settings.IsQueueLowRes = s.Settings.IsQueueHiRes = true;
        (Global.TenantID, Global.AppType) = ("T300", ZALDEVIAAppType.Standard);
        var photos = Directory.CreateDirectory(Path.Combine(s.Temp.Path, "card")).FullName;
        for (var i = 1; i <= Photos; i++)
            File.WriteAllBytes(Path.Combine(photos, $"IMG_{i}.jpg"), TestImages.Jpeg(new SkiaSharp.SKColor((byte)(i * 40), 80, 120)));

        var vm = TestApp.Get<ProcessPhotosViewModel>();
        vm.Reset();
        await vm.EventSelectionVM.RefreshMainEventDataCore();
        Assert.True(vm.EventSelectionVM.SelectMainEvent("UPLOAD26"));
        await TestWait.Until(() => vm.EventSelectionVM.EventsCollection.Any(e => e.EventCode == "3002"));
        await vm.AddFolders([photos]);
        (vm.PhotoGrapherNo, vm.IngestorInitials, vm.EventCode) = ("1234", "ut", "3002");
        var before = s.Vm.JobsCollection.ToList();
        var process = vm.ProcessCommand.ExecuteAsync(null);
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen, 60);
        DialogHost.Instance.Close(true);
        await process;

        // Queued to read the event from its path on the share.
        const string eventPath = "Events/T300/UPLOAD26/3002";
        var jobs = s.Vm.JobsCollection.Except(before).ToList();
        s.Track(jobs);
        Assert.Equal([UploadType.LowRes, UploadType.HiRes], jobs.Select(j => j.UploadType));
        Assert.All(jobs, j => Assert.Equal((PhotoStorageMode.NetworkShare, eventPath), (j.SourceStorageMode, j.SourceDirectory)));
        await s.Until(() => jobs.All(j => j.IsStatusUpdated), 60, [.. jobs]);

        Assert.All(jobs, job => Assert.Equal(Photos, s.Stored(job).UploadedImages));
        Assert.Equal(2 * Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.LowResAwsBucket, eventPath)).Count());
        Assert.Equal(Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.HiResAwsBucket, eventPath)).Count());
        Assert.Equal((int)ZALDEVIAStatusCode.Available, (await s.GetEvent("3002")).ZALDEVIAStatusCode);
    }

    [AvaloniaFact]
    public async Task PauseAndRequeueChangeTheStoredJob()
    {
        await using var s = await UploaderSession.StartAsync(maxHiResJobs: 0, maxLowResJobs: 0);
        s.Settings.MaxConcurrentHiResUploadPhotos = 1;
        var (eventDir, eventPath) = s.MakeEvent(s.Temp.Path, "3003", 12, photoBytes: 1 << 20);
        var (_, hi) = s.SendLikeProcessPhotos(await s.GetEvent("3003"), eventPath, eventDir, 12, lowRes: false);

        // Queued (the limit is 0): pause all, then requeue the row.
        await s.Vm.PauseJobsCommand.ExecuteAsync(null);
        Assert.Equal((JobStatus.Paused, ControlStatus.Resume), (s.Stored(hi).JobStatus, s.Stored(hi).ControlStatus));
        await s.Vm.QueueJobCommand.ExecuteAsync(hi);
        Assert.Equal((JobStatus.Queued, ControlStatus.Start), (s.Stored(hi).JobStatus, s.Stored(hi).ControlStatus));

        // Running: pausing stops rclone and stores the job paused; requeued, it runs to the end.
        // Pause all is pressed as soon as the row shows Started, before the copy can finish.
        System.Diagnostics.Process? rclone = null;
        Task? pause = null;
        hi.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(UploadJob.JobStatus) || hi.JobStatus != JobStatus.Started || rclone != null) return;
            rclone = System.Diagnostics.Process.GetProcessById(hi.JobProcessId!.Value);
            Dispatcher.UIThread.Post(() => pause = s.Vm.PauseJobsCommand.ExecuteAsync(null));
        };
        s.Settings.MaxConcurrentHiResUploadJobs = 1;
        await TestWait.Until(() => pause is { IsCompleted: true }, 30);
        await pause!;
        var paused = s.Stored(hi);
        Assert.Equal((JobStatus.Paused, ControlStatus.Resume), (paused.JobStatus, paused.ControlStatus));
        Assert.True(rclone!.WaitForExit(10_000));

        await s.Vm.QueueJobCommand.ExecuteAsync(hi);
        Assert.Null(s.Stored(hi).ProcessStartTime);
        await TestWait.Until(() => hi.JobStatus == JobStatus.Completed, 60);
        Assert.Equal((JobStatus.Completed, 12), (s.Stored(hi).JobStatus, s.Stored(hi).UploadedImages));
    }

    [AvaloniaFact]
    public async Task TheBadgeMessageFollowsTheJobs()
    {
        await using var s = await UploaderSession.StartAsync(maxHiResJobs: 0, maxLowResJobs: 0);
        var badges = new List<UploadModuleStatus>();
        var recipient = new object();
        s.Messenger.Register<UploadModuleMessage>(recipient, (_, m) => badges.Add(m.Status));
        try
        {
            var (eventDir, eventPath) = s.MakeEvent(s.Temp.Path, "3003", Photos);
            var (_, hi) = s.SendLikeProcessPhotos(await s.GetEvent("3003"), eventPath, eventDir, Photos, lowRes: false);
            await TestWait.Until(() => badges.LastOrDefault() == UploadModuleStatus.Queued);

            s.Settings.MaxConcurrentHiResUploadJobs = 1;
            await TestWait.Until(() => hi.JobStatus == JobStatus.Completed, 60);
            await TestWait.Until(() => badges.LastOrDefault() == UploadModuleStatus.Completed);
            Assert.Equal([UploadModuleStatus.Queued, UploadModuleStatus.Uploading, UploadModuleStatus.Completed], badges);
            Assert.Equal(UploadModuleStatus.Completed, Global.UploadStatus);
        }
        finally
        {
            s.Messenger.UnregisterAll(recipient);
        }
    }

    [AvaloniaFact]
    public async Task TheSchedulerStartsNoMoreJobsOfATypeThanItsLimit()
    {
        await using var s = await UploaderSession.StartAsync(maxHiResJobs: 0, maxLowResJobs: 1);
        var (eventDir, eventPath) = s.MakeEvent(s.Temp.Path, "3003", Photos);
        var ev = await s.GetEvent("3003");
        var (first, hi) = s.SendLikeProcessPhotos(ev, eventPath, eventDir, Photos);
        var (second, _) = s.SendLikeProcessPhotos(ev, eventPath, eventDir, Photos, hiRes: false);

        var mostLowResAtOnce = 0;
        foreach (var job in new[] { first, second })
            job.PropertyChanged += (_, _) => mostLowResAtOnce = Math.Max(mostLowResAtOnce,
                s.Vm.JobsCollection.Count(j => j.UploadType == UploadType.LowRes && j.JobStatus == JobStatus.Started));

        await TestWait.Until(() => first.JobStatus == JobStatus.Completed && second.JobStatus == JobStatus.Completed, 60);
        Assert.Equal(1, mostLowResAtOnce);
        Assert.True(second.ProcessStartTime >= first.ProcessEndTime);
        // No HiRes slot: the HiRes job of the same event waits.
        Assert.Equal(JobStatus.Queued, hi.JobStatus);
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
        job.NextStatusRetryAtUtc = DateTime.UtcNow.AddHours(1);
        s.Send(job);

        await Task.Delay(2500); // two scheduler ticks
        Assert.False(s.Stored(job).IsStatusUpdated);
        Assert.Equal((int)ZALDEVIAStatusCode.Creating, (await s.GetEvent("3002")).ZALDEVIAStatusCode);

        job.NextStatusRetryAtUtc = DateTime.UtcNow.AddSeconds(-1);
        await TestWait.Until(() => job.IsStatusUpdated, 30);
        Assert.True(s.Stored(job).IsStatusUpdated);
        Assert.Null(s.Stored(job).NextStatusRetryAtUtc);
        // Low-res only, with no HiRes post: the event is marked as merging.
        Assert.Equal((int)ZALDEVIAStatusCode.MergingImages, (await s.GetEvent("3002")).ZALDEVIAStatusCode);
    }

    [AvaloniaFact]
    public async Task CompletedJobsOlderThanTwoDaysAreRemoved()
    {
        await using var s = await UploaderSession.StartAsync();
        UploadJob Done(double hoursAgo)
        {
            var job = s.NewJob(UploadType.HiRes, null, "Events/Old", s.Temp.Path, Photos);
            job.JobStatus = JobStatus.Completed;
            job.UploadedImages = Photos;
            job.IsStatusUpdated = true;
            job.ProcessEndTime = DateTime.Now.AddHours(-hoursAgo);
            return s.Send(job);
        }

        var old = Done(49);
        var recent = Done(47);
        await TestWait.Until(() => !s.Vm.JobsCollection.Contains(old));
        Assert.Null(s.Db.FindById(old.UploadJobId));
        Assert.Contains(recent, s.Vm.JobsCollection);
        Assert.NotNull(s.Db.FindById(recent.UploadJobId));
    }

    [AvaloniaFact]
    public async Task ResyncAllStorageQueuesTheEventsFolderWhenTheListIsEmpty()
    {
        await using var s = await UploaderSession.StartAsync(maxHiResJobs: 0, maxLowResJobs: 0);
        Assert.Empty(s.Vm.JobsCollection);
        s.Settings.SelectedPhotoStorageMode = PhotoStorageMode.LocalFolder;
        s.Settings.PhotoStorageFolder = s.Temp.Path;
        // The resync's filters look one folder below Events/ for HiRes, Thumbs and Preview.
        var (_, eventPath) = s.MakeEvent(s.Temp.Path, "3001", Photos, eventPath: $"Events/UT{s.Run}");

        var queue = s.Vm.QueueJobsCommand.ExecuteAsync(null);
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
        DialogHost.Instance.Close(true);
        await queue;

        var jobs = s.Vm.JobsCollection.ToList();
        s.Track(jobs);
        Assert.Equal([UploadType.LowRes, UploadType.HiRes], jobs.Select(j => j.UploadType));
        Assert.All(jobs, j => Assert.Equal(("All", JobStatus.Queued, Path.Combine(s.Temp.Path, "Events")), (j.EventCode, s.Stored(j).JobStatus, j.SourceDirectory)));
        Assert.Equal($"gfevents:{Global.HiResAwsBucket}/Events/", jobs[1].DestDirectory);
        await TestWait.Until(() => jobs.All(j => s.Stored(j).TotalImages == Photos));

        // Run: only the photos of the folder's events are copied, under the same paths.
        s.Settings.MaxConcurrentHiResUploadJobs = 1;
        s.Settings.MaxConcurrentLowResUploadJobs = 1;
        await TestWait.Until(() => jobs.All(j => j.JobStatus == JobStatus.Completed), 60);
        Assert.Equal(2 * Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.LowResAwsBucket, eventPath)).Count());
        Assert.Equal(Photos, (await s.S3.GetUniqueFileNamesWithPrefixAsync(Global.HiResAwsBucket, eventPath)).Count());
        Assert.All(jobs, j => Assert.False(j.IsStatusUpdated));
    }
}

/// <summary>
/// The container's uploader, started as log-in starts it, against the uploader tenant; on dispose
/// the scheduler stops, the jobs made here leave LiteDB and the list, and the settings return.
/// </summary>
internal sealed class UploaderSession : IAsyncDisposable
{
    public static readonly HttpClient Http = new();

    public UploaderViewModel Vm { get; } = ServiceHelper.GetRequiredService<UploaderViewModel>();
    public IMessenger Messenger { get; } = ServiceHelper.GetRequiredService<IMessenger>();
    public LiteDbClient<UploadJob> Db { get; } = ServiceHelper.GetRequiredService<LiteDbClient<UploadJob>>();
    public ISettingsService Settings { get; } = ServiceHelper.GetRequiredService<ISettingsService>();
    public GFApiClient Api { get; } = ServiceHelper.GetRequiredService<GFApiClient>();
    public S3Helper S3 { get; } = ServiceHelper.GetRequiredService<S3Helper>();
    public string Run { get; } = Guid.NewGuid().ToString("N")[..8];
    public TempDir Temp { get; } = new();

    private readonly List<Guid> _jobs = [];
    private readonly string? _apiKey;
    private readonly (bool, string?, ZALDEVIAAppType) _globals = (Global.IsGalriRio, Global.TenantID, Global.AppType);
    private readonly Dictionary<string, object?> _settings = [];

    private static readonly string[] SavedSettings =
    [
        nameof(ISettingsService.MaxConcurrentHiResUploadJobs), nameof(ISettingsService.MaxConcurrentLowResUploadJobs),
        nameof(ISettingsService.MaxConcurrentHiResUploadPhotos), nameof(ISettingsService.MaxConcurrentLowResUploadPhotos),
        nameof(ISettingsService.IsColorCorrect), nameof(ISettingsService.WebHookUrl), nameof(ISettingsService.WebHookIsLowRes),
        nameof(ISettingsService.WebHookIsHiRes), nameof(ISettingsService.SelectedPhotoStorageMode), nameof(ISettingsService.PhotoStorageFolder),
        nameof(ISettingsService.PhotoStorageServer), nameof(ISettingsService.PhotoStorageShareName), nameof(ISettingsService.PhotoStorageShareFolder),
        nameof(ISettingsService.PhotoStorageUsername), nameof(ISettingsService.PhotoStoragePassword),
        nameof(ISettingsService.ProcessPhotoStagingFolder), nameof(ISettingsService.IsQueueLowRes), nameof(ISettingsService.IsQueueHiRes),
    ];

    private UploaderSession()
    {
        _apiKey = Api.ApiKey;
        foreach (var name in SavedSettings)
            _settings[name] = typeof(ISettingsService).GetProperty(name)!.GetValue(Settings);
    }

    public static async Task<UploaderSession> StartAsync(int maxHiResJobs = 2, int maxLowResJobs = 2)
    {
        // A log-out (StartTests) stops the uploader's jobs and scheduler, then the background
        // services, on the thread pool after the log-out itself has returned. Waiting until the
        // background services are stopped keeps that late stop off this session's scheduler.
        var logCleanUp = ServiceHelper.GetRequiredService<IEnumerable<IBackgroundService>>().OfType<LogCleanUpService>().Single();
        var running = typeof(LogCleanUpService).GetField("_cts", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        await TestWait.Until(() => running.GetValue(logCleanUp) is null, 30);

        var session = new UploaderSession();
        session.Settings.MaxConcurrentHiResUploadJobs = maxHiResJobs;
        session.Settings.MaxConcurrentLowResUploadJobs = maxLowResJobs;
        session.Settings.MaxConcurrentHiResUploadPhotos = 4;
        session.Settings.MaxConcurrentLowResUploadPhotos = 4;
        session.Settings.IsColorCorrect = false;
        Global.IsGalriRio = false;
        await session.Api.GetPartner(UploaderStandIn.ApiKey);
        // As log-in tells the uploader the partner's type (a Lite partner logged in before would leave it combined).
        Global.AppType = ZALDEVIAAppType.Standard;
        session.Messenger.Send(new PartnerDataUpdatedMessage());
        await session.Vm.InitializeAsync();
        return session;
    }

    public async Task<Event> GetEvent(string eventCode) =>
        await Api.GetEvent(UploaderStandIn.MainEventId, eventCode) ?? throw new InvalidOperationException($"No event {eventCode}");

    public async Task SetEventStatus(string eventCode, ZALDEVIAStatusCode status) =>
        Assert.True(await Api.UpdateEventStatus((await GetEvent(eventCode)).EventID.ToString(), null, (int)status));

    /// <summary>A webhook path of this session's own; the webhook is on for both upload types.</summary>
    public string UseWebhook()
    {
        var path = $"catch/b1-jobs/{Run}/";
        Settings.WebHookUrl = $"{UploaderStandIn.BaseUrl}/hooks/{path}";
        Settings.WebHookIsLowRes = Settings.WebHookIsHiRes = true;
        Global.IsGalriRio = true;
        return path;
    }

    /// <summary>The samba share of the stand-ins, in a folder of this session's own.</summary>
    public void UseShare()
    {
        Settings.PhotoStorageServer = Environment.GetEnvironmentVariable("DALVETRO_SMB_HOST")!;
        Settings.PhotoStorageShareName = Environment.GetEnvironmentVariable("DALVETRO_SMB_SHARE")!;
        Settings.PhotoStorageShareFolder = $"b1-jobs-{Run}";
        Settings.PhotoStorageUsername = Environment.GetEnvironmentVariable("DALVETRO_SMB_USER")!;
        Settings.PhotoStoragePassword = Environment.GetEnvironmentVariable("DALVETRO_SMB_PASSWORD")!;
    }

    /// <summary>An event folder as Process Photos leaves it: &lt;root&gt;/Events/&lt;tenant&gt;/&lt;main event&gt;/&lt;event&gt;/{HiRes,Thumbs,Preview}.</summary>
    public (string eventDir, string eventPath) MakeEvent(string root, string eventCode, int photos, int photoBytes = 0, string? eventPath = null)
    {
        eventPath ??= $"Events/T300/UPLOAD26-{Run}/{eventCode}";
        var eventDir = Path.Combine(root, eventPath);
        foreach (var sub in new[] { "HiRes", "Thumbs", "Preview" })
        {
            Directory.CreateDirectory(Path.Combine(eventDir, sub));
            for (var i = 1; i <= photos; i++)
            {
                var bytes = photoBytes > 0 && sub == "HiRes"
                    ? Enumerable.Range(0, photoBytes).Select(b => (byte)(b * 31 + i)).ToArray()
                    : TestImages.Jpeg(new SkiaSharp.SKColor((byte)(i * 40), 80, 120));
                File.WriteAllBytes(Path.Combine(eventDir, sub, $"UT{Run}_{eventCode}_{i:D4}_uploader.jpg"), bytes);
            }
        }

        File.WriteAllText(Path.Combine(eventDir, "HiRes", ".DS_Store"), "not a photo");
        return (eventDir, eventPath);
    }

    /// <summary>A job as Process Photos queues it (ProcessPhotosViewModel.QueueUpload).</summary>
    public UploadJob NewJob(UploadType type, Event? ev, string eventPath, string source, int totalImages)
    {
        var job = UploadJob.CreateNew();
        job.EventCode = ev?.EventCode ?? "9999";
        job.EventPath = eventPath;
        job.EventID = ev?.EventID;
        job.MainEventID = UploaderStandIn.MainEventId;
        job.MainEventCode = ev?.MainEventCode ?? "UPLOAD26";
        job.IsActive = ev?.Active ?? false;
        job.IsColorCorrectEnable = Settings.IsColorCorrect;
        job.TotalImages = totalImages;
        job.UploadType = type;
        job.JobStatus = JobStatus.Queued;
        job.ControlStatus = ControlStatus.Start;
        job.SourceDirectory = source;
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
        return (low!, hi!);
    }

    public UploadJob Send(UploadJob job)
    {
        _jobs.Add(job.UploadJobId);
        Messenger.Send(job);
        return job;
    }

    /// <summary>Jobs the uploader made itself, removed on dispose too.</summary>
    public void Track(IEnumerable<UploadJob> jobs) => _jobs.AddRange(jobs.Select(j => j.UploadJobId));

    public UploadJob Stored(UploadJob job) => Db.FindById(job.UploadJobId) ?? throw new InvalidOperationException("The job is not stored.");

    /// <summary>TestWait.Until, with the state of the jobs in the failure message.</summary>
    public async Task Until(Func<bool> condition, int timeoutSeconds, params UploadJob[] jobs)
    {
        try
        {
            await TestWait.Until(condition, timeoutSeconds);
        }
        catch (Exception ex) when (ex is Xunit.Sdk.XunitException)
        {
            throw new Xunit.Sdk.XunitException(ex.Message + " Jobs: " + string.Join("; ", jobs.Select(j =>
                $"{j.UploadType} {j.JobStatus} {j.UploadedImages}/{j.TotalImages} posted={j.IsStatusUpdated} retry={j.NextStatusRetryAtUtc:O} " +
                $"start={j.ProcessStartTime:O} end={j.ProcessEndTime:O}")) + $" Api key: {Api.ApiKey}");
        }
    }

    public static async Task<T> PollAsync<T>(Func<Task<T?>> probe, int timeoutSeconds = 15) where T : class
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (true)
        {
            if (await probe() is { } value) return value;
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition.");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        var mine = Vm.JobsCollection.Where(j => _jobs.Contains(j.UploadJobId)).ToList();
        foreach (var job in mine.Where(j => j.JobProcess is RcloneProcess))
            (job.JobProcess as RcloneProcess)?.Stop();
        // StopScheduler waits for work that needs the UI thread: it must not block this one.
        await Task.Run(Vm.StopScheduler);
        foreach (var job in mine)
            Vm.JobsCollection.Remove(job);
        foreach (var id in _jobs)
            Db.Delete(id);

        foreach (var (name, value) in _settings)
            typeof(ISettingsService).GetProperty(name)!.SetValue(Settings, value);
        (Global.IsGalriRio, Global.TenantID, Global.AppType) = _globals;
        if (_apiKey is null) Api.SignOut();
        else await Api.GetPartner(_apiKey);
        Temp.Dispose();
    }
}
