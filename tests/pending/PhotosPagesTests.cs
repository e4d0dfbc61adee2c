// NOT COMPILED (outside the test project): tests of the Photos pages whose view models need
// EventSelectionViewModel, which reads ServiceHelper/App.Services. They passed against the
// stand-ins in a throwaway build where App was only `public partial class App { public static
// IServiceProvider Services { get; set; } }`. Once App builds, move this file into
// tests/DalveTro.Tests/ and take the services from App.ConfigureServices() instead of Setup().
using System.Reflection;
using Avalonia.Controls;
using Amazon.S3;
using Amazon.S3.Model;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Interfaces;
using DalveTro.Models;
using DalveTro.Services;
using DalveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DalveTro.Tests;

/// <summary>Settings kept in memory: property gets and sets only.</summary>
public class FakeSettings : DispatchProxy
{
    public Dictionary<string, object?> Values = new();
    protected override object? Invoke(MethodInfo? m, object?[]? args)
    {
        if (m!.Name.StartsWith("set_")) { Values[m.Name[4..]] = args![0]; return null; }
        if (m.Name.StartsWith("get_")) return Values.TryGetValue(m.Name[4..], out var v) ? v : (m.ReturnType.IsValueType ? Activator.CreateInstance(m.ReturnType) : null);
        return null;
    }
}

[Collection("Preferences")]
public class PhotosPagesTests
{
    /// <summary>A 60x40 white picture with a 20x10 red subject, as a PNG.</summary>
    static byte[] PictureWithSubject()
    {
        using var bitmap = new SkiaSharp.SKBitmap(60, 40);
        using (var canvas = new SkiaSharp.SKCanvas(bitmap))
        {
            canvas.Clear(SkiaSharp.SKColors.White);
            canvas.DrawRect(new SkiaSharp.SKRect(30, 20, 50, 30), new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.Red });
        }
        return SkiaSharp.SKImage.FromBitmap(bitmap).Encode(SkiaSharp.SKEncodedImageFormat.Png, 100).ToArray();
    }

    static (IServiceProvider, ISettingsService) Setup()
    {
        var services = new ServiceCollection().AddHttpClient();
        services.AddSingleton<GFApiClient>();
        AwsBootstrapper.RegisterAwsClients(services);
        var sp = services.BuildServiceProvider();
        App.Services = sp;
        var settings = DispatchProxy.Create<ISettingsService, FakeSettings>();
        var root = Directory.CreateTempSubdirectory().FullName;
        settings.PhotoStorageFolder = Path.Combine(root, "storage");
        settings.GraphicsWorkspaceFolder = Path.Combine(root, "workspace");
        settings.SelectedPhotoSizeTeamPhotos = "Auto";
        settings.SelectedProcessPriorityTeamPhotos = "Cloud";
        return (sp, settings);
    }

    [AvaloniaFact]
    public async Task GetAllNewOrdersCopiesFromS3AndMarksFulfilled()
    {
        var (sp, settings) = Setup();
        await sp.GetRequiredService<GFApiClient>().GetPartner("demo-key-0001");
        var s3 = sp.GetRequiredService<IAmazonS3>();
        foreach (var k in new[] { "5031/HiRes/DT_5031_0001", "5031/HiRes/DT_5031_0002", "5032/HiRes/DT_5032_0003", "5032/HiRes/DT_5032_0004" })
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = Global.HiResAwsBucket, Key = $"Events/T100/5030/{k}.jpg", ContentBody = k, UseChunkEncoding = false });
        var mb = new MessageBoxService();
        var sel = new EventSelectionViewModel(mb, new StrongReferenceMessenger());
        var vm = new GetOrderViewModel(settings, mb, sel, sp.GetRequiredService<GFApiClient>(), sp.GetRequiredService<S3Helper>(), new StrongReferenceMessenger());
        sel.SelectedItem = new MainEvents { MainEventID = "503", MainEventCode = "5030" };
        try
        {
            await vm.GetAllNewOrdersCommand.ExecuteAsync(null);
            var files = Directory.GetFiles(settings.GraphicsWorkspaceFolder, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(settings.GraphicsWorkspaceFolder, f)).Order().ToList();
            Assert.Equal(new[] { "5030_MainEvent/503000101/DT_5031_0001.jpg", "5030_MainEvent/503000101/DT_5031_0002.jpg",
                "5030_MainEvent/503000102pr/Pkg8 - Ben_Ortiz/DT_5032_0003.jpg", "5030_MainEvent/503000102pr/Pkg9/DT_5032_0004.jpg" }, files);
            Assert.Empty(await sp.GetRequiredService<GFApiClient>().GetUnfulfilledOrders("503"));
        }
        finally
        {
            await sp.GetRequiredService<GFApiClient>().UpdateOrderFulfillmentStatus("503", "503000101", 0);
            await sp.GetRequiredService<GFApiClient>().UpdateOrderFulfillmentStatus("503", "503000102", 0);
        }
    }

    [AvaloniaFact]
    public async Task TeamPhotosRemoveBgFromCloudAndJustCopy()
    {
        var (sp, settings) = Setup();
        Global.TenantID = "T100";
        var s3 = sp.GetRequiredService<IAmazonS3>();
        var png = PictureWithSubject();
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = Global.HiResAwsBucket, Key = "Events/T100/5030/5032/HiRes/DT_5032_0003.jpg", InputStream = new MemoryStream(png), UseChunkEncoding = false });
        var mb = new MessageBoxService();
        var sel = new EventSelectionViewModel(mb, new StrongReferenceMessenger());
        sel.EventsCollection = new([new Event { EventCode = "5032", MainEventCode = "5030", TeamName1 = "Teal Tigers", TeamName2 = "Navy Knights", AgeGroup = "U14", Active = true }]);
        var vm = new TeamPhotosViewModel(settings, mb, sel, sp.GetRequiredService<S3Helper>(), sp.GetRequiredService<IHttpClientFactory>());
        vm.OnAppearing();
        vm.EventCode = "5032";
        Assert.True(vm.IsEventLoaded);
        Assert.Equal("Teal Tigers vs Navy Knights", vm.TeamName);
        vm.IsCropToSubject = true;
        vm.IsPrependEventNumber = true;
        var run = vm.RemoveBgCopyCommand.ExecuteAsync(null);
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen, 60);
        DialogHost.Instance.Close(true);
        await run;
        var outDir = Path.Combine(settings.GraphicsWorkspaceFolder, "5030_MainEvent", "5032_TeamPhotos");
        var outs = Directory.GetFiles(outDir).Select(Path.GetFileName).Order().ToList();
        Assert.Contains("5032_DT_5032_0003.png", outs);
        Assert.True(vm.IsUIResetState);
        Assert.Null(vm.EventCode);
        Assert.Equal("Cloud", settings.SelectedProcessPriorityTeamPhotos);
        Assert.True(settings.CropToSubjectTeamPhotos);
        using var bmp = SkiaSharp.SKBitmap.Decode(Path.Combine(outDir, "5032_DT_5032_0003.png"));
        Assert.Equal((20, 10), (bmp.Width, bmp.Height));
    }

    [AvaloniaFact]
    public async Task ProcessPhotosIngestsAndQueuesUpload()
    {
        var (sp, settings) = Setup();
        Global.TenantID = "T100";
        Global.AppType = DalveTro.Enums.ZALDEVIAAppType.Standard;
        settings.IsQueueLowRes = true; settings.IsQueueHiRes = true;
        var src = Directory.CreateTempSubdirectory().FullName;
        for (var i = 0; i < 3; i++)
        {
            using var b = SkiaSharp.SKBitmap.Decode(PictureWithSubject());
            File.WriteAllBytes(Path.Combine(src, $"IMG_{i}.jpg"), SkiaSharp.SKImage.FromBitmap(b).Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90).ToArray());
        }
        var mb = new MessageBoxService();
        var messenger = new StrongReferenceMessenger();
        var jobs = new List<UploadJob>();
        messenger.Register<UploadJob>(this, (_, j) => jobs.Add(j));
        var sel = new EventSelectionViewModel(mb, messenger);
        sel.EventsCollection = new([new Event { EventID = 5031, EventCode = "5031", MainEventCode = "5030", TeamName1 = "Gold Lions", Active = true }]);
        var vm = new ProcessPhotosViewModel(settings, mb, sel, new DalveTro.ImageProcessing.SkiaSharpConverter(), messenger);
        await vm.AddFolders([src]);
        await vm.AddFolders([src]);
        Assert.Single(vm.FilesAndFolderCollection);
        Assert.Equal(3, vm.FilesAndFolderCollection[0].ImageCount);
        vm.PhotoGrapherNo = "1234"; vm.IngestorInitials = "dt"; vm.EventCode = "5031";
        Assert.Equal("Gold Lions", vm.TeamName1);
        Assert.True(vm.ProcessCommand.CanExecute(null));
        for (var round = 0; round < 2; round++)
        {
            if (round == 1) { await vm.AddFolders([src]); vm.EventCode = "5031"; }
            var run = vm.ProcessCommand.ExecuteAsync(null);
            await TestWait.Until(() => DialogHost.Instance.IsDialogOpen, 60);
            DialogHost.Instance.Close(true);
            await run;
        }
        var ev = Path.Combine(settings.PhotoStorageFolder, "Events", "T100", "5030", "5031");
        var hires = Directory.GetFiles(Path.Combine(ev, "HiRes")).Select(Path.GetFileName).Order().ToList();
        Assert.Equal(new[] { "DT1234_5031_0001.jpg", "DT1234_5031_0002.jpg", "DT1234_5031_0003.jpg", "DT1234_5031_0004.jpg", "DT1234_5031_0005.jpg", "DT1234_5031_0006.jpg" }, hires);
        Assert.Equal(6, Directory.GetFiles(Path.Combine(ev, "Thumbs")).Length);
        Assert.Equal(6, Directory.GetFiles(Path.Combine(ev, "Preview")).Length);
        Assert.Equal(4, jobs.Count);
        Assert.Equal("gfevents:gf-events-hires/Events/T100/5030/5031/", jobs[1].DestHiResDirectory);
        Assert.Empty(vm.FilesAndFolderCollection);
    }

    [AvaloniaFact]
    public async Task ProcessPhotosViewLoadsAndOpensTagging()
    {
        var services = new ServiceCollection().AddHttpClient();
        services.AddSingleton<GFApiClient>();
        services.AddSingleton<IMessenger>(new StrongReferenceMessenger());
        services.AddSingleton<IMessageBoxService, MessageBoxService>();
        services.AddSingleton<DalveTro.ImageProcessing.SkiaSharpConverter>();
        var sp = services.BuildServiceProvider();
        App.Services = sp;
        ViewLocator.Register<TagPhotosViewModel, TagPhotosView>();
        var settings = DispatchProxy.Create<ISettingsService, FakeSettings>();
        settings.IsAiTagging = true;
        var src = Directory.CreateTempSubdirectory().FullName;
        using (var b = SkiaSharp.SKBitmap.Decode(PictureWithSubject()))
            foreach (var n in new[] { "IMG_1.jpg", "IMG_2.jpg" })
                File.WriteAllBytes(Path.Combine(src, n), SkiaSharp.SKImage.FromBitmap(b).Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90).ToArray());
        var mb = new MessageBoxService();
        var sel = new EventSelectionViewModel(mb, sp.GetRequiredService<IMessenger>());
        sel.EventsCollection = new([new Event { EventID = 5031, EventCode = "5031", MainEventCode = "5030", TeamName1 = "Gold Lions", Active = true }]);
        var vm = new ProcessPhotosViewModel(settings, mb, sel, new DalveTro.ImageProcessing.SkiaSharpConverter(), sp.GetRequiredService<IMessenger>());
        var view = new ProcessPhotosView { DataContext = vm };
        var window = new Avalonia.Controls.Window { Content = view, Width = 1200, Height = 800 };
        window.Show();
        await vm.AddFolders([src]);
        vm.EventCode = "5031";
        var label = view.FindControl<Avalonia.Controls.Label>("labelTeam1")!;
        Assert.Equal("Gold Lions", label.Content);
        label.RaiseEvent(new Avalonia.Input.PointerReleasedEventArgs(label, new Avalonia.Input.Pointer(0, Avalonia.Input.PointerType.Mouse, true), window, default, 0,
            new Avalonia.Input.PointerPointProperties(), Avalonia.Input.KeyModifiers.None, Avalonia.Input.MouseButton.Left));
        Assert.True(vm.IsChildPageOpen);
        var tag = Assert.IsType<TagPhotosViewModel>(vm.CurrentChildViewModel);
        await TestWait.Until(() => tag.PhotoCollection.Count == 2 && !tag.IsLoading);
        foreach (var p in tag.PhotoCollection.ToList()) tag.SelectedPhotoCollection.Add(p);
        tag.SubmitCommand.Execute(null);
        Assert.False(vm.IsChildPageOpen);
        Assert.Equal(2, vm.Team1ReferencePhotos.Count);
        window.Close();
    }
}
