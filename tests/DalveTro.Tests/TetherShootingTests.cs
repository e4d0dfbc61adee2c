using Amazon.S3;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Services;
using DalveTro.ViewModels;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>
/// The tether page as the program joins it: the view model from the container in the page's view,
/// a CSV roster, the hot folder, and settings put back afterwards.
/// </summary>
internal sealed class TetherPage : IAsyncDisposable
{
    public TetherViewModel Vm { get; } = ServiceHelper.GetRequiredService<TetherViewModel>();
    public TempDir Dir { get; } = new();
    public Window Window { get; }
    public TetherView View { get; }
    public string Csv { get; } = TetherRosterTests.TempCsv();
    private readonly Action _restore;

    private TetherPage()
    {
        var vm = Vm;
        var looks = vm.PhotoLooksCollection.ToList();
        var saved = (vm.HotFolderPath, vm.SortedDestinationPath, vm.FlattenedDestinationPath, vm.FileNameExpression, vm.WebhookUrl,
            vm.IsWebhookUrlEnabled, vm.IsTemplifiedEnabled, vm.IsAutoAdvanceEnabled, vm.StationDisplayName);
        _restore = () =>
        {
            (vm.HotFolderPath, vm.SortedDestinationPath, vm.FlattenedDestinationPath, vm.FileNameExpression, vm.WebhookUrl,
                vm.IsWebhookUrlEnabled, vm.IsTemplifiedEnabled, vm.IsAutoAdvanceEnabled, vm.StationDisplayName) = saved;
            ReplaceLooks(vm, looks);
        };

        // One look, "Photo": filed sorted and uploaded (the default).
        ReplaceLooks(vm, [new PhotoLook { Id = 1, PhotoLookName = "Photo", Sorted = true, Upload = true }]);

        vm.HotFolderPath = Path.Combine(Dir.Path, "hot");
        vm.SortedDestinationPath = Path.Combine(Dir.Path, "sorted", "[A]", "[T]");
        vm.FlattenedDestinationPath = Path.Combine(Dir.Path, "flat");
        vm.FileNameExpression = "[B]_[L]_[S]";
        Flip(v => vm.IsAutoAdvanceEnabled = v, false);
        View = new TetherView { DataContext = vm };
        Window = new Window { Width = 1600, Height = 1200, Content = View };
    }

    /// <summary>
    /// Sets a switch through the other state first, so the setting is stored even when the view
    /// model already shows that value (another test may have changed the stored one meanwhile).
    /// </summary>
    public static void Flip(Action<bool> set, bool value)
    {
        set(!value);
        set(value);
    }

    private static void ReplaceLooks(TetherViewModel vm, List<PhotoLook> looks)
    {
        // One by one, as the settings tab does, so the view model tracks each look.
        while (vm.PhotoLooksCollection.Count > 0)
            vm.PhotoLooksCollection.RemoveAt(0);
        looks.ForEach(vm.PhotoLooksCollection.Add);
    }

    /// <summary>Signs in to the GF stand-in, shows the page, loads the CSV roster as a flat list.</summary>
    public static async Task<TetherPage> OpenAsync()
    {
        var partner = await ServiceHelper.GetRequiredService<GFApiClient>().GetPartner("demo-key-0001");
        Global.TenantID = partner.TenantID;
        var page = new TetherPage();
        page.Window.Show();
        Dispatcher.UIThread.RunJobs();

        var vm = page.Vm;
        // A roster load that an earlier page visit started finishes first.
        await TestWait.Until(() => !vm.IsBusy);
        vm.SelectedDataSourceMode = DataSourceMode.LocalCsv;
        vm.LocalCsvFile = page.Csv;
        await vm.GetPlayersFromLocalCsvFileAsync();
        vm.FlattenPlayerList = true;
        Assert.Equal(2, vm.PlayerItemsCollection.Count);
        return page;
    }

    public T Find<T>(string name) where T : Control =>
        View.GetVisualDescendants().OfType<T>().Single(c => c.Name == name);

    public void Click(Control control)
    {
        control.BringIntoView();
        Dispatcher.UIThread.RunJobs();
        var at = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), Window)!.Value;
        Window.MouseDown(at, MouseButton.Left);
        Window.MouseUp(at, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Monitoring on, by the page's switch when it is off.</summary>
    public async Task StartMonitoringAsync()
    {
        Dispatcher.UIThread.RunJobs();
        var toggle = Find<ToggleSwitch>("toggleFileWatcher");
        if (!Vm.IsWatchingFiles)
            Click(toggle);
        await Until(() => Vm.IsWatchingFiles && toggle.IsChecked == true);
    }

    /// <summary>Waits, failing at once with the text of any message box the page opens.</summary>
    public static Task Until(Func<bool> condition, int timeoutSeconds = 30) => TestWait.Until(() =>
    {
        if (DialogHost.Instance.IsDialogOpen)
            Assert.Fail("Unexpected dialog: " + TestWait.DialogText());
        return condition();
    }, timeoutSeconds);

    /// <summary>A camera writes a JPEG into the hot folder (complete, by a rename).</summary>
    public string Shoot(SKColor color, string name)
    {
        var temp = Dir.File(Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllBytes(temp, TestImages.Jpeg(color, 640, 480));
        var target = Path.Combine(Vm.HotFolderPath!, name);
        File.Move(temp, target);
        return target;
    }

    public async ValueTask DisposeAsync()
    {
        while (DialogHost.Instance.IsDialogOpen)
            DialogHost.Instance.Close(false);
        if (Vm.IsStationPaired || Vm.IsWebPeerConnected)
            await Vm.UnpairStation();
        if (Vm.IsWatchingFiles)
            Vm.StopWatching();
        Vm.SelectedDataSourceMode = DataSourceMode.LocalCsv;
        Vm.ResetSheetData();
        Vm.LocalCsvFile = null;
        Vm.FlattenPlayerList = false;
        _restore();
        Window.Close();
        Dir.Dispose();
        Directory.Delete(Path.GetDirectoryName(Csv)!, true);
    }
}

/// <summary>Shoot, preview, retake, accept, upload, and review an already-shot look.</summary>
[Collection("Preferences")]
public class TetherShootingTests
{
    private static async Task<int> HooksReceived(string path)
    {
        using var http = new HttpClient();
        var text = await http.GetStringAsync(Global.GfApiUrl!.Replace("/gf/api/", "/hooks/_received"));
        return text.Split(path).Length - 1;
    }

    [AvaloniaFact]
    public async Task AcceptedShotIsFiledUploadedAndMarkedThenCanBeReviewedAndRedone()
    {
        await using var page = await TetherPage.OpenAsync();
        var vm = page.Vm;
        var hookPath = "tether-shooting-" + Guid.NewGuid().ToString("N");
        vm.WebhookUrl = Global.GfApiUrl!.Replace("/gf/api/", "/hooks/" + hookPath);
        TetherPage.Flip(v => vm.IsWebhookUrlEnabled = v, true);
        TetherPage.Flip(v => vm.IsTemplifiedEnabled = v, true);
        vm.PhotoLooksCollection[0].Flat = true;
        var processor = ServiceHelper.GetRequiredService<TetherPhotoUploadJobProcessor>();
        TetherPhotoUploadJob? done = null;
        EventHandler<JobCompletedEventArgs> onDone = (_, e) => done = e.Job;
        processor.JobCompleted += onDone;
        processor.Initialize();
        try
        {
            await page.StartMonitoringAsync();
            var ana = vm.PlayerItemsCollection.Single(p => p.Barcode == "0001");
            vm.SelectedPlayer = ana;
            Assert.True(vm.IsWaitingForPhoto);
            var sorted = Path.Combine(page.Dir.Path, "sorted", "U10", "Red Hawks");

            // A first shot is previewed, then retaken: it goes to the retake folder.
            var first = page.Shoot(SKColors.Red, "IMG_0001.jpg");
            await TetherPage.Until(() => vm.PreviewImageSource is not null && vm.IsPhotoAcceptButtonEnabled);
            Assert.False(vm.IsExistingPhotographedInPreview);
            await vm.RejectPhotoCommand.ExecuteAsync(null);
            Assert.Single(Directory.GetFiles(Path.Combine(sorted, "retake"), "0001_Lee_*.jpg"));
            Assert.Null(vm.PreviewImageSource);
            await TetherPage.Until(() => !File.Exists(first));

            // A second shot is accepted: filed sorted and flat, then uploaded by the queued job.
            var second = page.Shoot(SKColors.SteelBlue, "IMG_0002.jpg");
            await TetherPage.Until(() => vm.PreviewImageSource is not null && vm.IsPhotoAcceptButtonEnabled);
            await vm.AcceptPhotoCommand.ExecuteAsync(null);
            var filed = Assert.Single(Directory.GetFiles(sorted, "0001_Lee_*.jpg"));
            Assert.Single(Directory.GetFiles(Path.Combine(page.Dir.Path, "flat"), Path.GetFileName(filed)));
            await TetherPage.Until(() => !File.Exists(second));

            await TetherPage.Until(() => done is not null && ana.Photographed && ana.Status == PlayerItemStatus.Processed);
            Assert.Equal(filed, done!.SortedImagePath);
            Assert.Equal(done.CurrentLookSignedUrl, ana.GetLookPhotoUrl("Photo"));
            using (var hiRes = await ServiceHelper.GetRequiredService<IAmazonS3>().GetObjectAsync(Global.HiResAwsBucket, done.HiResKey))
            using (var bytes = new MemoryStream())
            {
                await hiRes.ResponseStream.CopyToAsync(bytes);
                Assert.Equal(File.ReadAllBytes(filed), bytes.ToArray());
            }
            var stored = (await ServiceHelper.GetRequiredService<IPlayerPersistanceService>().LoadPlayersAsync()).Single(p => p.Barcode == "0001");
            Assert.True(stored.Photographed);
            Assert.Equal(done.CurrentLookSignedUrl, stored.GetLookPhotoUrl("Photo"));
            Assert.Equal(1, await HooksReceived(hookPath));
            using var http = new HttpClient();
            Assert.Contains("X-Amz-Signature=", done.CurrentLookSignedUrl);
            Assert.True((await http.GetStringAsync(Global.TemplifiedApiUrl!.TrimEnd('/') + "/_received")).Contains(done.CurrentLookSignedUrl![^16..]),
                "Templified did not get " + done.CurrentLookSignedUrl);

            // Re-check: the shot look is shown again from S3; Accept sends it to the webhook again.
            vm.SelectedPlayer = null;
            vm.SelectedPlayer = ana;
            await TetherPage.Until(() => vm.IsExistingPhotographedInPreview && vm.IsPhotoAcceptButtonEnabled && vm.PreviewImageSource is not null);
            await vm.AcceptPhotoCommand.ExecuteAsync(null);
            Assert.Equal(2, await HooksReceived(hookPath));
            Assert.Null(vm.PreviewImageSource);

            // Redo: Retake on the shot look clears it in the roster, and the player waits for a new photo.
            vm.SelectedPlayer = null;
            vm.SelectedPlayer = ana;
            await TetherPage.Until(() => vm.IsExistingPhotographedInPreview && vm.PreviewImageSource is not null);
            // A new capture meanwhile is held back with a warning.
            page.Shoot(SKColors.Green, "IMG_0003.jpg");
            await TetherPage.Until(() => vm.IsExistingPhotoWarningOverlay);
            await vm.RejectPhotoCommand.ExecuteAsync(null);
            Assert.False(ana.Photographed);
            Assert.True(vm.IsWaitingForPhoto);
            stored = (await ServiceHelper.GetRequiredService<IPlayerPersistanceService>().LoadPlayersAsync()).Single(p => p.Barcode == "0001");
            Assert.False(stored.Photographed);
            Assert.Equal("", stored.GetLookPhotoUrl("Photo") ?? "");
        }
        finally
        {
            processor.JobCompleted -= onDone;
            processor.StopProcessing();
            if (done?.HiResKey is { } key)
            {
                // The photo, its preview and its thumbnail, as the job stored them.
                var s3 = ServiceHelper.GetRequiredService<IAmazonS3>();
                var (folder, file) = (key[..key.LastIndexOf('/')], key[(key.LastIndexOf('/') + 1)..]);
                await s3.DeleteObjectAsync(Global.HiResAwsBucket, key);
                await s3.DeleteObjectAsync(Global.LowResAwsBucket, $"{folder}/preview/{file}");
                await s3.DeleteObjectAsync(Global.LowResAwsBucket, $"{folder}/thumbs/{file}");
            }
        }
    }
}
