/*
 * Exercises SettingsViewModel from the program's container together with its settings service.
 * Saving writes the page's values to ISettingsService and disables Save until something changes.
 * Cancel loads the stored values back into the page. The connection test and the report each end
 * in a message box, whose texts AnsweringTheDialog returns for the asserts.
 */
using Amazon.S3;
using Avalonia.Headless.XUnit;
using DalveTro.Enums;
using DalveTro.Interfaces;
using DalveTro.ViewModels;

namespace DalveTro.Tests;

/// <summary>The settings page: it saves what it shows and Cancel brings the saved values back; its SMB test
/// (rclone against the samba share of the stand-ins) and its log report (to the S3 stand-in).</summary>
[Collection("Preferences")]
public class SettingsPageTests
{
    [AvaloniaFact]
    public void SavedSettingsAreStoredAndCancelRestoresThem()
    {
        var page = ServiceHelper.GetRequiredService<SettingsViewModel>();
        var settings = ServiceHelper.GetRequiredService<ISettingsService>();

        page.IsNetworkShareSelected = true;
        page.PhotoStorageServer = "127.0.0.1";
        page.MaxConcurrentHiResUploadJobs = 3;
        Assert.True(page.SaveSettingsCommand.CanExecute(null));
        page.SaveSettingsCommand.Execute(null);

        Assert.Equal(PhotoStorageMode.NetworkShare, settings.SelectedPhotoStorageMode);
        Assert.Equal("127.0.0.1", settings.PhotoStorageServer);
        Assert.Equal(3, settings.MaxConcurrentHiResUploadJobs);
        // Once saved, the page has no pending changes, so the save command cannot run again.
        Assert.False(page.SaveSettingsCommand.CanExecute(null));

        page.PhotoStorageServer = "another-server";
        page.CancelSettingsCommand.Execute(null);
        Assert.Equal("127.0.0.1", page.PhotoStorageServer);

        // Local folder storage is saved again at the end so later tests in the collection do not
        // start with network share storage.
        page.IsLocalFolderSelected = true;
        page.SaveSettingsCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task SmbTestRefusesAWrongPasswordAndReachesTheShareWithTheRightOne()
    {
        var page = ServiceHelper.GetRequiredService<SettingsViewModel>();
        // Host, share, user and password come from environment variables of the test run. The
        // first try uses a password that must be refused.
        page.PhotoStorageServer = Environment.GetEnvironmentVariable("DALVETRO_SMB_HOST")!;
        page.PhotoStorageShareName = Environment.GetEnvironmentVariable("DALVETRO_SMB_SHARE")!;
        page.PhotoStorageUsername = Environment.GetEnvironmentVariable("DALVETRO_SMB_USER")!;
        try
        {
            page.PhotoStoragePassword = "wrong-password";
            var refused = await TestWait.AnsweringTheDialog(page.TestPhotoStorageConnectionCommand.ExecuteAsync(null));
            page.PhotoStoragePassword = Environment.GetEnvironmentVariable("DALVETRO_SMB_PASSWORD")!;
            var reached = await TestWait.AnsweringTheDialog(page.TestPhotoStorageConnectionCommand.ExecuteAsync(null));

            Assert.Contains("Connection Failed", refused);
            Assert.Contains("Authentication failed", refused);
            Assert.Contains("Connection Successful", reached);
        }
        finally
        {
            // Cancel reloads the stored settings and drops the share details typed in by this
            // test.
            page.CancelSettingsCommand.Execute(null);
        }
    }

    [AvaloniaFact]
    public async Task SendReportPutsTheLogFilesInTheLogBucket()
    {
        Directory.CreateDirectory(Global.LogFolderPath);
        var log = Path.Combine(Global.LogFolderPath, $"report-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(log, "report line");
        var page = ServiceHelper.GetRequiredService<SettingsViewModel>();

        Assert.Contains("Report sent successfully.", await TestWait.AnsweringTheDialog(page.SendReportCommand.ExecuteAsync(null)));

        // The report is stored under keys starting with AppLogs/ in the log bucket. The listing
        // looks there and matches this run's unique file name after the last slash.
        var listing = await TestApp.Get<IAmazonS3>().ListObjectsV2Async(new() { BucketName = Global.LogAwsBucket, Prefix = "AppLogs/" });
        Assert.Contains(listing.S3Objects, o => o.Key.EndsWith("/" + Path.GetFileName(log)));
    }
}
