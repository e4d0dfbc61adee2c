using DalveTro.Clients;
using DalveTro.Models;

namespace DalveTro.Tests;

/// <summary>The upload-job store (LiteDbClient over a temp database file), as the uploader uses it.</summary>
public class UploaderLiteDbTests
{
    private static string TempDbPath() =>
        Path.Combine(Directory.CreateTempSubdirectory("b1-litedb-").FullName, "sub", "UploadJobs.db");

    private static UploadJob NewJob(string eventCode)
    {
        var job = UploadJob.CreateNew();
        job.EventCode = eventCode;
        job.EventPath = $"Events/{eventCode}";
        job.MainEventID = "513";
        job.UploadType = UploadType.LowRes;
        job.JobStatus = JobStatus.New;
        job.TotalImages = 12;
        job.SourceDirectory = $"/photos/Events/{eventCode}";
        job.DestDirectory = $"gfevents:gf-events-lowres/Events/{eventCode}/";
        return job;
    }

    [Fact]
    public void InsertUpdateDeleteRoundTripOnAFile()
    {
        var path = TempDbPath();
        var first = NewJob("3001");
        var second = NewJob("3002");

        using (var db = new LiteDbClient<UploadJob>(path))
        {
            Assert.True(File.Exists(path));
            db.Insert(first);
            db.Insert(second);
            Assert.Equal(2, db.GetAll().Count());

            first.JobStatus = JobStatus.Completed;
            first.UploadedImages = 12;
            first.IsStatusUpdated = true;
            Assert.True(db.Update(first));

            // A job that was never stored (or was deleted) is not written: Update says false.
            var missing = NewJob("3003");
            Assert.False(db.Update(missing));
            Assert.Equal(2, db.GetAll().Count());

            Assert.True(db.Delete(second.UploadJobId));
            Assert.False(db.Delete(second.UploadJobId));
            Assert.False(db.Update(second));
        }

        // Reopened from the file: only the updated first job is left, with what was saved.
        using (var db = new LiteDbClient<UploadJob>(path))
        {
            var stored = Assert.Single(db.GetAll());
            Assert.Equal(first.UploadJobId, stored.UploadJobId);
            Assert.Equal("3001", stored.EventCode);
            Assert.Equal(JobStatus.Completed, stored.JobStatus);
            Assert.Equal(UploadType.LowRes, stored.UploadType);
            Assert.Equal(12, stored.UploadedImages);
            Assert.True(stored.IsStatusUpdated);
            Assert.Equal("gfevents:gf-events-lowres/Events/3001/", stored.DestDirectory);
            Assert.Null(stored.JobProcess);
            Assert.Equal(stored.EventCode, db.FindById(first.UploadJobId)?.EventCode);
        }
    }

    [Fact]
    public void InsertingTheSameJobTwiceFails()
    {
        using var db = new LiteDbClient<UploadJob>(TempDbPath());
        var job = NewJob("3001");
        db.Insert(job);
        Assert.ThrowsAny<Exception>(() => db.Insert(job));
        Assert.True(db.Upsert(NewJob("3002")));
        Assert.False(db.Upsert(job));
        Assert.Equal(2, db.Count());
    }

    [Fact]
    public void TwoClientsOnOneFileSeeEachOthersWrites()
    {
        var path = TempDbPath();
        using var first = new LiteDbClient<UploadJob>(path);
        using var second = new LiteDbClient<UploadJob>(path);
        var job = NewJob("3001");
        first.Insert(job);
        job.JobStatus = JobStatus.Started;
        Assert.True(second.Update(job));
        Assert.Equal(JobStatus.Started, Assert.Single(first.GetAll()).JobStatus);
        Assert.True(first.Delete(job.UploadJobId));
        Assert.Empty(second.GetAll());
    }
}
