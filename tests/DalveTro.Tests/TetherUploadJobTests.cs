using Amazon.S3;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Services;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>
/// Tether photo jobs: stored, then run stage by stage against the stand-ins (S3, GF API, webhook,
/// Templified, the CSV roster); failures pause a job or hold it back as an integration failure.
/// The processors are made from the program's services, each over a job store of the test's own
/// (two processors on one store stand for the program before and after a restart).
/// </summary>
[Collection("Preferences")]
public class TetherUploadJobTests : IDisposable
{
    private readonly SettingsScope _settings = new();
    private readonly LiteDbClient<TetherPhotoUploadJob> _store;
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public TetherUploadJobTests() => _store = new LiteDbClient<TetherPhotoUploadJob>(Path.Combine(_folder, "jobs.db"));

    public void Dispose()
    {
        _settings.Dispose();
        _store.Dispose();
    }

    private async Task<(TetherPhotoUploadJobProcessor Processor, IPlayerPersistanceService Roster)> Create()
    {
        var roster = await TetherRosterTests.SignedInRoster();
        var processor = ActivatorUtilities.CreateInstance<TetherPhotoUploadJobProcessor>(TestApp.Services, _store);
        processor.WorkFolder = Path.Combine(_folder, "work");
        return (processor, roster);
    }

    private string Photo()
    {
        var path = Path.Combine(_folder, $"Lee_7_{Guid.NewGuid():N}.jpg");
        using var bitmap = new SKBitmap(640, 480);
        using (var canvas = new SKCanvas(bitmap)) canvas.Clear(SKColors.SteelBlue);
        using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    private static TetherPhotoUploadJob Job(PlayerItem player, PlayerPersistanceContext context, string sortedPath) => new()
    {
        JobType = JobType.ProcessPhoto, Player = player.Clone(), PersistanceContext = context, TenantId = "T100",
        SortedImagePath = sortedPath, IsUpload = true, IsUpdateEvent = true, IsUpdatePlayerPhotographed = true,
        CapturedAt = DateTimeOffset.Now, PhotoSequence = 1, PhotoLookIndex = 0, PhotoLookName = "Photo", EventName = "roster.csv",
    };

    [Fact]
    public async Task PhotoJobIsStoredThenRunsEveryStage()
    {
        var (processor, roster) = await Create();
        var csv = TetherRosterTests.TempCsv();
        roster.SetDataSourceMode(DataSourceMode.LocalCsv);
        roster.SetLocalCsvFile(csv);
        var ana = (await roster.LoadPlayersAsync()).Single(p => p.Barcode == "0001");
        _settings.Set(s => s.TetherIsWebHookUrlEnabled, true)
            .Set(s => s.TetherWebHookUrl, Global.GfApiUrl!.Replace("/gf/api/", "/hooks/tether-tests"))
            .Set(s => s.TetherIsTemplifiedEnabled, Global.TemplifiedApiUrl is not null);
        TetherPhotoUploadJob? completed = null;
        processor.JobCompleted += (_, e) => completed = e.Job;

        var job = Job(ana, roster.CreateContextSnapshot(), Photo());
        processor.AddJobToQueue(job);
        Assert.Equal(TetherJobState.Queued, _store.FindById(job.JobId)!.State);
        Assert.Equal(1, processor.GetQueueStateSnapshot().ActivePhotoJobCount);

        await processor.ProcessJobAsync(job, CancellationToken.None);

        Assert.Same(job, completed);
        Assert.Equal(PhotoUploadJobStage.Completed, job.Stage);
        Assert.Null(_store.FindById(job.JobId));
        Assert.Equal(0, processor.GetQueueStateSnapshot().ActivePhotoJobCount);
        var s3 = TestApp.Get<IAmazonS3>();
        var hiRes = await s3.GetObjectMetadataAsync(Global.HiResAwsBucket, job.HiResKey);
        Assert.True(hiRes.ContentLength > 0);
        var thumbs = await s3.ListObjectsV2Async(new() { BucketName = Global.LowResAwsBucket, Prefix = "T100/SPRING25/1001/thumbs/" + Path.GetFileName(job.SortedImagePath) });
        Assert.Single(thumbs.S3Objects);
        var stored = (await roster.LoadPlayersAsync()).Single(p => p.Barcode == "0001");
        Assert.True(stored.Photographed);
        Assert.Equal(job.CurrentLookSignedUrl, stored.GetLookPhotoUrl("Photo"));
        Assert.Equal("1", stored.PhotoSequence);
        var standIn = Global.GfApiUrl!.Replace("/gf/api/", "");
        using var http = new HttpClient();
        Assert.Contains(job.JobId.ToString(), await http.GetStringAsync(standIn + "/hooks/_received"));
        if (Global.TemplifiedApiUrl is not null)
            Assert.Contains("SPRING25-0001-Photo", await http.GetStringAsync(Global.TemplifiedApiUrl.TrimEnd('/') + "/_received"));
    }

    [Fact]
    public async Task JobWithAMissingPhotoIsPausedUntilSkipped()
    {
        var (processor, _) = await Create();
        var job = Job(new PlayerItem { RowNumber = 1, LastName = "Lee", MainEventCode = "SPRING25", EventCode = "1001" },
            new PlayerPersistanceContext { DataSourceMode = DataSourceMode.LocalCsv }, Path.Combine(_folder, "gone.jpg"));
        processor.AddJobToQueue(job);

        await processor.ProcessJobAsync(job, CancellationToken.None);

        var paused = Assert.Single(processor.GetQueueStateSnapshot().PausedJobs);
        Assert.Equal((job.JobId, "Lee"), (paused.JobId, paused.PlayerName));
        Assert.Equal(TetherJobState.Paused, _store.FindById(job.JobId)!.State);

        Assert.True((await processor.SkipPausedJobAsync(job.JobId)).Skipped);
        Assert.Empty(processor.GetQueueStateSnapshot().PausedJobs);
        Assert.Equal(TetherJobState.Skipped, _store.FindById(job.JobId)!.State);
        Assert.False((await processor.SkipPausedJobAsync(job.JobId)).Skipped);
    }

    [Fact]
    public async Task WebhookWithoutUrlIsAPendingIntegrationFailureNotAPause()
    {
        var (processor, _) = await Create();
        _settings.Set(s => s.TetherIsWebHookUrlEnabled, true).Set(s => s.TetherWebHookUrl, "");
        // A stored job that had finished its uploads before the restart resumes at the webhook.
        var job = Job(new PlayerItem { RowNumber = 1, LastName = "Lee" }, new PlayerPersistanceContext(), Path.Combine(_folder, "gone.jpg"));
        job.Stage = PhotoUploadJobStage.UploadedOriginalToS3;
        job.IsUpdateEvent = job.IsUpdatePlayerPhotographed = false;
        processor.AddJobToQueue(job);

        await processor.ProcessJobAsync(job, CancellationToken.None);

        var snapshot = processor.GetQueueStateSnapshot();
        var failure = Assert.Single(snapshot.PendingIntegrationFailures);
        Assert.Equal(("Webhook", PhotoUploadJobStage.PostedToZapier), (failure.Integration, failure.Stage));
        Assert.Contains("no webhook URL", failure.ErrorMessage);
        Assert.Empty(snapshot.PausedJobs);
        Assert.Equal(1, snapshot.ActivePhotoJobCount);
    }

    [Fact]
    public async Task StoredSaveJobIsRunByTheBackgroundLoopAfterARestart()
    {
        var (before, roster) = await Create();
        var csv = TetherRosterTests.TempCsv();
        roster.SetDataSourceMode(DataSourceMode.LocalCsv);
        roster.SetLocalCsvFile(csv);
        var ben = (await roster.LoadPlayersAsync()).Single(p => p.Barcode == "0002");
        ben.JerseyNumber = "77";
        // Queued while the loop is not running (the program was closed before it ran).
        before.AddJobToQueue(new TetherPhotoUploadJob { JobType = JobType.SavePlayerData, Player = ben, PersistanceContext = roster.CreateContextSnapshot() });

        var (after, _) = await Create();
        TetherPhotoUploadJob? completed = null;
        after.JobCompleted += (_, e) => completed = e.Job;
        after.Initialize();
        try
        {
            await TestWait.Until(() => completed is not null);
        }
        finally
        {
            after.StopProcessing();
        }

        Assert.Equal("77", (await roster.LoadPlayersAsync()).Single(p => p.Barcode == "0002").JerseyNumber);
        Assert.Empty(_store.GetAll());
    }
}
