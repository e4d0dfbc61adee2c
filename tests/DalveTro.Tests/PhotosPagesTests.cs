/*
 * Drives the Photos pages' view models, resolved through TestApp.Get, and checks the files they
 * write, the messages they show and the upload jobs they send. Each test opens a SettingsScope,
 * usually from Folders, so storage and workspace paths point at fresh temporary directories until
 * the scope is disposed. The class saves Global.TenantID and Global.AppType when it is built and
 * puts them back in Dispose. Shared view models are reset or closed in finally blocks so the next
 * test in the Preferences collection, which xUnit runs one test at a time, starts clean.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Models;
using DalveTro.Services;
using DalveTro.ViewModels;

namespace DalveTro.Tests;

/// <summary>The Photos pages (Get Orders, Team Photos, Process Photos) as the program's container builds them,
/// against the stand-ins; the settings they need are set for the test and restored.</summary>
[Collection("Preferences")]
public class PhotosPagesTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test restores the globals it found when
    /// it started.
    /// </summary>
    private readonly (string? TenantId, ZALDEVIAAppType AppType) _savedGlobals = (Global.TenantID, Global.AppType);

    public void Dispose() => (Global.TenantID, Global.AppType) = _savedGlobals;

    /// <summary>A folder of JPEGs of a 64x48 white picture with a 32x16 red subject (on JPEG block edges, so its bounds stay clean).</summary>
    private static string PhotoFolder(params string[] names)
    {
        // Each call makes a new temporary folder, and nothing here deletes it.
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var bitmap = new SkiaSharp.SKBitmap(64, 48);
        // The canvas is disposed before encoding, so the drawing is finished when the bitmap is
        // read.
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(SkiaSharp.SKColors.White);
            // The rectangle runs from (16,16) to (48,32), so the red subject is 48-16=32 wide and
            // 32-16=16 high; the Local remove-background test expects exactly that size.
            canvas.DrawRect(new SkiaSharp.SKRect(16, 16, 48, 32), new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Red });
        }
        // The picture is encoded once at quality 90 and the same bytes are written under every
        // name.
        var jpeg = SkiaSharp.SKImage.FromBitmap(bitmap).Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90).ToArray();
        foreach (var name in names) File.WriteAllBytes(Path.Combine(folder, name), jpeg);
        return folder;
    }

    /// <summary>Storage and workspace folders of their own for the test.</summary>
    private static SettingsScope Folders()
    {
        // Neither subfolder is created here; the asserts on their contents rely on the pages
        // creating them.
        var root = Directory.CreateTempSubdirectory().FullName;
        return new SettingsScope()
            .Set(s => s.PhotoStorageFolder, Path.Combine(root, "storage"))
            .Set(s => s.GraphicsWorkspaceFolder, Path.Combine(root, "workspace"))
            .Set(s => s.SelectedPhotoStorageMode, PhotoStorageMode.LocalFolder);
    }

    /// <summary>
    /// Event 5031 belongs to main event 5030, which matches the Events/T100/5030/5031 storage paths
    /// and the DT_5031_ file names used below.
    /// </summary>
    private static readonly Event GoldLions = new() { EventID = 5031, EventCode = "5031", MainEventCode = "5030", TeamName1 = "Gold Lions", Active = true };

    /// <summary>
    /// Paths are relative to the folder and sorted, so asserts do not depend on the order the file
    /// system lists them.
    /// </summary>
    private static List<string> FilesUnder(string folder) =>
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(folder, f)).Order().ToList();

    [AvaloniaFact]
    public async Task GetAllNewOrdersCopiesFromS3AndMarksFulfilled()
    {
        using var scope = Folders();
        var gf = TestApp.Get<GFApiClient>();
        // The partner is looked up before any order call.
        await gf.GetPartner("demo-key-0001");
        var vm = TestApp.Get<GetOrderViewModel>();
        var selection = TestApp.Get<EventSelectionViewModel>();
        selection.SelectedItem = new MainEvents { MainEventID = "503", MainEventCode = "5030" }; // loads its events in the background
        try
        {
            // Copies each unfulfilled order of main event 503 into the workspace, under a
            // 5030_MainEvent folder with one subfolder per invoice. The empty result two lines
            // down shows the command also marks those orders fulfilled.
            await vm.GetAllNewOrdersCommand.ExecuteAsync(null);
            Assert.Equal(new[] { "5030_MainEvent/50300101/DT_5031_0001.jpg", "5030_MainEvent/50300101/DT_5031_0002.jpg",
                "5030_MainEvent/50300102pr/Pkg8 - Ben_Ortiz/DT_5032_0003.jpg", "5030_MainEvent/50300102pr/Pkg9/DT_5032_0004.jpg" },
                FilesUnder(scope.Settings.GraphicsWorkspaceFolder));
            Assert.Empty(await gf.GetUnfulfilledOrders("503"));
        }
        finally
        {
            // Status 0 is set again on both invoices, so later tests find the orders unfulfilled.
            await gf.UpdateOrderFulfillmentStatus("503", "50300101", 0);
            await gf.UpdateOrderFulfillmentStatus("503", "50300102", 0);
            // Reset comes only after the background event load has finished.
            await TestWait.Until(() => !selection.IsLoadingEvents); // so that no late load overwrites the next test's events
            selection.Reset();
        }
    }

    [AvaloniaFact]
    public async Task GetOrderCopiesATypedOrderAndTellsOfAnUnknownOne()
    {
        using var scope = Folders();
        await TestApp.Get<GFApiClient>().GetPartner("demo-key-0001");
        var vm = TestApp.Get<GetOrderViewModel>();

        vm.InvoiceNumberGetOrder = "50300101"; // no main event chosen: the first four digits find it
        // The command ends in a dialog; AnsweringTheDialog answers it so the assert can check the
        // dialog's text.
        Assert.Contains("2 photos copied.", await TestWait.AnsweringTheDialog(vm.GetOrderCommand.ExecuteAsync(null)));
        // The prefix 5030 names a known main event, but invoice 9999 is unknown, so no files are
        // added.
        vm.InvoiceNumberGetOrder = "50309999";
        Assert.Contains("Order Not Found", await TestWait.AnsweringTheDialog(vm.GetOrderCommand.ExecuteAsync(null)));

        Assert.Equal(new[] { "5030_MainEvent/50300101/DT_5031_0001.jpg", "5030_MainEvent/50300101/DT_5031_0002.jpg" },
            FilesUnder(scope.Settings.GraphicsWorkspaceFolder));
        // The command clears the invoice field after it runs.
        Assert.Null(vm.InvoiceNumberGetOrder);
    }

    [AvaloniaFact]
    public async Task GetPhotoCopiesAnotherPhotoOfTheEventIntoTheOrdersFolder()
    {
        using var scope = Folders();
        await TestApp.Get<GFApiClient>().GetPartner("demo-key-0001");
        var vm = TestApp.Get<GetOrderViewModel>();
        // Set for this test only; Dispose puts the previous value back.
        Global.TenantID = "T100";
        vm.InvoiceNumberGetPhoto = "50300102";
        vm.EventNumberGetPhoto = "5031";
        vm.PhotoNumberGetPhoto = "0005";

        Assert.Contains("One Photo Copied.", await TestWait.AnsweringTheDialog(vm.GetPhotoCommand.ExecuteAsync(null)));

        // Photo 0005 of event 5031 lands in the folder of invoice 50300102, next to that order's
        // own photos.
        Assert.Equal(new[] { "5030_MainEvent/50300102pr/DT_5031_0005.jpg" }, FilesUnder(scope.Settings.GraphicsWorkspaceFolder));
    }

    [AvaloniaFact]
    public async Task TeamPhotosRemoveBgFromCloudThenJustCopy()
    {
        // The toggles start off here, so turning them on through the view model shows they are
        // written back to settings, as checked near the end.
        using var scope = Folders()
            .Set(s => s.SelectedPhotoSizeTeamPhotos, "Auto")
            .Set(s => s.SelectedProcessPriorityTeamPhotos, "Cloud")
            .Set(s => s.CropToSubjectTeamPhotos, false)
            .Set(s => s.PrependEventNumberTeamPhotos, false);
        Global.TenantID = "T100";
        TestApp.Get<EventSelectionViewModel>().EventsCollection =
            new([new Event { EventCode = "5032", MainEventCode = "5030", TeamName1 = "Teal Tigers", TeamName2 = "Navy Knights", AgeGroup = "U14", Active = true }]);
        var vm = TestApp.Get<TeamPhotosViewModel>();
        // OnAppearing is paired with OnDisAppearing in the finally block.
        vm.OnAppearing();
        try
        {
            vm.EventCode = "5032";
            Assert.True(vm.IsEventLoaded);
            Assert.Equal("Teal Tigers vs Navy Knights", vm.TeamName);
            vm.IsCropToSubject = true;
            vm.IsPrependEventNumber = true;

            Assert.Contains("2 photos copied.", await TestWait.AnsweringTheDialog(vm.RemoveBgCopyCommand.ExecuteAsync(null)));
            Assert.True(vm.IsUIResetState);
            // After a run the page resets and clears EventCode, so it must be set again before
            // JustCopy.
            Assert.Null(vm.EventCode);
            vm.EventCode = "5032";
            await TestWait.AnsweringTheDialog(vm.JustCopyCommand.ExecuteAsync(null));

            var outDir = Path.Combine(scope.Settings.GraphicsWorkspaceFolder, "5030_MainEvent", "5032_TeamPhotos");
            // The prepend option adds the "5032_" prefix. Remove-background writes the PNGs and
            // JustCopy the JPEGs, giving 2 photos × 2 formats = 4 files.
            Assert.Equal(new[] { "5032_DT_5032_0003.jpg", "5032_DT_5032_0003.png", "5032_DT_5032_0004.jpg", "5032_DT_5032_0004.png" },
                FilesUnder(outDir));
            Assert.Equal("Cloud", scope.Settings.SelectedProcessPriorityTeamPhotos);
            Assert.True(scope.Settings.CropToSubjectTeamPhotos);
            using var bmp = SkiaSharp.SKBitmap.Decode(Path.Combine(outDir, "5032_DT_5032_0003.png"));
            Assert.Equal((48, 48), (bmp.Width, bmp.Height)); // the seed photo's subject
        }
        finally
        {
            vm.OnDisAppearing();
        }
    }

    [AvaloniaFact]
    public async Task TeamPhotosRemoveBgOfLocalPhotosCountsTheOneThatFails()
    {
        using var scope = Folders()
            .Set(s => s.SelectedProcessPriorityTeamPhotos, "Cloud")
            .Set(s => s.CropToSubjectTeamPhotos, false)
            .Set(s => s.PrependEventNumberTeamPhotos, false);
        Global.TenantID = "T100";
        // Local photos are read from Events/<tenant>/<main event>/<event>/HiRes under the storage
        // folder.
        var hiRes = Path.Combine(scope.Settings.PhotoStorageFolder, "Events", "T100", "5030", "5031", "HiRes");
        Directory.CreateDirectory(hiRes);
        File.Copy(Path.Combine(PhotoFolder("DT_5031_0001.jpg"), "DT_5031_0001.jpg"), Path.Combine(hiRes, "DT_5031_0001.jpg"));
        // This file cannot be decoded as an image, so it is counted as failed and yields no PNG.
        File.WriteAllText(Path.Combine(hiRes, "DT_5031_0002.jpg"), "not a picture");
        TestApp.Get<EventSelectionViewModel>().EventsCollection = new([GoldLions]);
        var vm = TestApp.Get<TeamPhotosViewModel>();
        vm.OnAppearing();
        try
        {
            vm.EventCode = "5031";
            // "Local" here overrides the "Cloud" priority from settings for this run.
            vm.ProcessPriority = "Local";
            vm.IsCropToSubject = true;
            vm.IsPrependEventNumber = false;
            Assert.Contains("1 photos copied, 1 failed.", await TestWait.AnsweringTheDialog(vm.RemoveBgCopyCommand.ExecuteAsync(null)));

            var outDir = Path.Combine(scope.Settings.GraphicsWorkspaceFolder, "5030_MainEvent", "5031_TeamPhotos");
            Assert.Equal(new[] { "DT_5031_0001.png" }, FilesUnder(outDir));
            using var bmp = SkiaSharp.SKBitmap.Decode(Path.Combine(outDir, "DT_5031_0001.png"));
            // Cropping to the subject leaves only the red 32x16 rectangle drawn by PhotoFolder.
            Assert.Equal((32, 16), (bmp.Width, bmp.Height)); // the picture's subject
        }
        finally
        {
            vm.OnDisAppearing();
        }
    }

    [AvaloniaFact]
    public async Task ProcessPhotosIngestsAndQueuesUpload()
    {
        // Both low-res and hi-res uploads are queued and color correction is skipped.
        using var scope = Folders().Set(s => s.IsQueueLowRes, true).Set(s => s.IsQueueHiRes, true).Set(s => s.IsColorCorrect, false);
        Global.TenantID = "T100";
        Global.AppType = ZALDEVIAAppType.Standard;
        var src = PhotoFolder("IMG_0.jpg", "IMG_1.jpg", "IMG_2.jpg");
        var messenger = TestApp.Get<IMessenger>();
        var jobs = new List<UploadJob>();
        // The jobs list is the recipient, so UnregisterAll(jobs) in finally removes this handler.
        messenger.Register<UploadJob>(jobs, (_, j) => jobs.Add(j));
        TestApp.Get<EventSelectionViewModel>().EventsCollection = new([GoldLions]);
        var vm = TestApp.Get<ProcessPhotosViewModel>();
        vm.Reset();
        try
        {
            await vm.AddFolders([src]);
            // Adding the same folder twice leaves one entry.
            await vm.AddFolders([src]);
            Assert.Single(vm.FilesAndFolderCollection);
            Assert.Equal(3, vm.FilesAndFolderCollection[0].ImageCount);
            // EventCode "5031" is looked up in EventsCollection, which fills TeamName1 and lets
            // ProcessCommand run.
            vm.PhotoGrapherNo = "1234"; vm.IngestorInitials = "dt"; vm.EventCode = "5031";
            Assert.Equal("Gold Lions", vm.TeamName1);
            Assert.True(vm.ProcessCommand.CanExecute(null));

            await TestWait.AnsweringTheDialog(vm.ProcessCommand.ExecuteAsync(null));
            // Processing empties the list, so the folder and event are entered again. The second
            // run continues the numbering: photographer 1234 and initials "dt" give
            // DT1234_5031_0001 to 0006, not a second 0001 to 0003.
            await vm.AddFolders([src]);
            vm.EventCode = "5031";
            await TestWait.AnsweringTheDialog(vm.ProcessCommand.ExecuteAsync(null));

            var ev = Path.Combine(scope.Settings.PhotoStorageFolder, "Events", "T100", "5030", "5031");
            Assert.Equal(Enumerable.Range(1, 6).Select(i => $"DT1234_5031_000{i}.jpg"),
                Directory.GetFiles(Path.Combine(ev, "HiRes")).Select(Path.GetFileName).Order());
            Assert.Equal(6, Directory.GetFiles(Path.Combine(ev, "Thumbs")).Length);
            Assert.Equal(6, Directory.GetFiles(Path.Combine(ev, "Preview")).Length);
            // Two runs with both queue options on send four jobs in all.
            Assert.Equal(4, jobs.Count);
            Assert.Equal("gfevents:gf-events-hires/Events/T100/5030/5031/", jobs[1].DestHiResDirectory);
            Assert.Empty(vm.FilesAndFolderCollection);
        }
        finally
        {
            messenger.UnregisterAll(jobs);
            vm.Reset();
        }
    }

    [AvaloniaFact]
    public async Task ProcessPhotosViewLoadsAndOpensTagging()
    {
        // Only AI tagging is set; this test writes no storage or workspace files.
        using var scope = new SettingsScope().Set(s => s.IsAiTagging, true);
        var src = PhotoFolder("IMG_1.jpg", "IMG_2.jpg");
        TestApp.Get<EventSelectionViewModel>().EventsCollection = new([GoldLions]);
        var vm = TestApp.Get<ProcessPhotosViewModel>();
        vm.Reset();
        // The view is hosted in a shown headless window, so FindControl and raised pointer events
        // reach it.
        var view = new ProcessPhotosView { DataContext = vm };
        var window = new Window { Content = view, Width = 1200, Height = 800 };
        window.Show();
        try
        {
            await vm.AddFolders([src]);
            vm.EventCode = "5031";
            var label = view.FindControl<Label>("labelTeam1")!;
            Assert.Equal("Gold Lions", label.Content);
            // A left-button release on the team label opens the tagging child page for team 1.
            label.RaiseEvent(new Avalonia.Input.PointerReleasedEventArgs(label, new Avalonia.Input.Pointer(0, Avalonia.Input.PointerType.Mouse, true), window, default, 0,
                new Avalonia.Input.PointerPointProperties(), Avalonia.Input.KeyModifiers.None, Avalonia.Input.MouseButton.Left));
            Assert.True(vm.IsChildPageOpen);
            var tag = Assert.IsType<TagPhotosViewModel>(vm.CurrentChildViewModel);
            // Images load in the background, so the test waits until both are listed and loading
            // has stopped.
            await TestWait.Until(() => tag.PhotoCollection.Count == 2 && !tag.IsLoading);
            // The view loads again each time it is attached; the list is not doubled.
            await tag.LoadImagesCommand.ExecuteAsync(null);
            Assert.Equal(2, tag.PhotoCollection.Count);
            // A copy of the list is taken before every photo is added to the selection.
            foreach (var p in tag.PhotoCollection.ToList()) tag.SelectedPhotoCollection.Add(p);
            // Submitting closes the child page and hands the selected photos to
            // Team1ReferencePhotos.
            tag.SubmitCommand.Execute(null);
            Assert.False(vm.IsChildPageOpen);
            Assert.Equal(2, vm.Team1ReferencePhotos.Count);
        }
        finally
        {
            // The window is closed before the view model is reset.
            window.Close();
            vm.Reset();
        }
    }
}
