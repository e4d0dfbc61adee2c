using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Models;
using DalveTro.Services;

namespace DalveTro.Tests;

/// <summary>
/// The program's tether job processor and job store: failures pause a job or hold it back as an
/// integration failure, and a stored job runs when the processor starts.
/// </summary>
[Collection("Preferences")]
public class TetherUploadJobTests : IDisposable
{
    private readonly SettingsScope _settings = new();
    private readonly TetherPhotoUploadJobProcessor _processor = TestApp.Get<TetherPhotoUploadJobProcessor>();
    private readonly LiteDbClient<TetherPhotoUploadJob> _store = TestApp.Get<LiteDbClient<TetherPhotoUploadJob>>();

    // The program is closed: no loop runs the queue unless a test starts it.
    public TetherUploadJobTests() => _processor.StopProcessing();

    public void Dispose() => _settings.Dispose();

    [Fact]
    public async Task MissingPhotoPausesTheJobUntilSkippedAndAWebhookFailureOnlyHoldsItBack()
    {
        _settings.Set(s => s.TetherIsWebHookUrlEnabled, true).Set(s => s.TetherWebHookUrl, "").Set(s => s.TetherIsTemplifiedEnabled, false);
        TetherPhotoUploadJob Job() => new()
        {
            JobType = JobType.ProcessPhoto, Player = new PlayerItem { RowNumber = 1, LastName = "Lee", MainEventCode = "SPRING25", EventCode = "1001" },
            PersistanceContext = new PlayerPersistanceContext { DataSourceMode = DataSourceMode.LocalCsv }, TenantId = "T100",
            SortedImagePath = Path.Combine(Path.GetTempPath(), $"gone-{Guid.NewGuid():N}.jpg"), IsUpload = true, IsUpdateEvent = true,
            IsUpdatePlayerPhotographed = true, CapturedAt = DateTimeOffset.Now, PhotoSequence = 1, PhotoLookName = "Photo",
        };

        // The photo is gone: the job is paused, holding the queue until it is skipped.
        var lost = Job();
        _processor.AddJobToQueue(lost);
        await _processor.ProcessJobAsync(lost, CancellationToken.None);
        Assert.Equal("Lee", _processor.GetQueueStateSnapshot().PausedJobs.Single(p => p.JobId == lost.JobId).PlayerName);
        Assert.Equal(TetherJobState.Paused, _store.FindById(lost.JobId)!.State);
        Assert.True((await _processor.SkipPausedJobAsync(lost.JobId)).Skipped);
        Assert.DoesNotContain(_processor.GetQueueStateSnapshot().PausedJobs, p => p.JobId == lost.JobId);
        Assert.Equal(TetherJobState.Skipped, _store.FindById(lost.JobId)!.State);

        // A stored job that had finished its uploads resumes at the webhook; with no webhook URL it is
        // held back as an integration failure, not paused, and sent once the URL is set.
        var held = Job();
        held.Stage = PhotoUploadJobStage.UploadedOriginalToS3;
        held.IsUpdateEvent = held.IsUpdatePlayerPhotographed = false;
        _processor.AddJobToQueue(held);
        await _processor.ProcessJobAsync(held, CancellationToken.None);
        var snapshot = _processor.GetQueueStateSnapshot();
        var failure = snapshot.PendingIntegrationFailures.Single(f => f.JobId == held.JobId);
        Assert.Equal(("Webhook", PhotoUploadJobStage.PostedToZapier), (failure.Integration, failure.Stage));
        Assert.Contains("no webhook URL", failure.ErrorMessage);
        Assert.DoesNotContain(snapshot.PausedJobs, p => p.JobId == held.JobId);

        _settings.Set(s => s.TetherWebHookUrl, Global.GfApiUrl!.Replace("/gf/api/", "/hooks/tether-tests"));
        await _processor.ProcessJobAsync(held, CancellationToken.None);
        Assert.DoesNotContain(_processor.GetQueueStateSnapshot().PendingIntegrationFailures, f => f.JobId == held.JobId);
        Assert.Null(_store.FindById(held.JobId));
    }

    [Fact]
    public async Task StoredSaveJobIsRunWhenTheProcessorStarts()
    {
        var csv = TetherRosterTests.TempCsv();
        var ben = (await TestApp.Get<CsvFileClient>().GetAllPlayersDataAsync(csv)).Single(p => p.Barcode == "0002");
        ben.JerseyNumber = "77";
        // Queued before the program was closed, so not run.
        var job = new TetherPhotoUploadJob
        {
            JobType = JobType.SavePlayerData, Player = ben,
            PersistanceContext = new PlayerPersistanceContext { DataSourceMode = DataSourceMode.LocalCsv, LocalCsvFile = csv },
        };
        _processor.AddJobToQueue(job);

        TetherPhotoUploadJob? completed = null;
        EventHandler<JobCompletedEventArgs> onDone = (_, e) => completed = e.Job;
        _processor.JobCompleted += onDone;
        _processor.Initialize();
        try
        {
            await TestWait.Until(() => completed?.JobId == job.JobId);
        }
        finally
        {
            _processor.StopProcessing();
            _processor.JobCompleted -= onDone;
        }

        Assert.Equal("77", (await TestApp.Get<CsvFileClient>().GetAllPlayersDataAsync(csv)).Single(p => p.Barcode == "0002").JerseyNumber);
        Assert.Null(_store.FindById(job.JobId));
    }
}
