using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.ImageProcessing;
using DalveTro.Interfaces;
using DalveTro.Services;
using DalveTro.ViewModels;
using SkiaSharp;

namespace DalveTro.Tests;

/// <summary>The AI-tagging page: a team's photos load as thumbnails, and Submit needs exactly two reference photos.</summary>
public class PhotosTagPhotosTests
{
    private static List<string> MakePhotos(int count)
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var paths = new List<string>();
        for (var i = 1; i <= count; i++)
        {
            using var bitmap = new SKBitmap(320, 240);
            using (var canvas = new SKCanvas(bitmap)) canvas.Clear(new SKColor((byte)(60 * i), 90, 140));
            var path = Path.Combine(folder, $"DT_5031_000{i}.jpg");
            File.WriteAllBytes(path, SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());
            paths.Add(path);
        }
        return paths;
    }

    [AvaloniaFact]
    public async Task PhotosLoadWithTheEarlierReferenceSelectedAndSubmitWantsExactlyTwo()
    {
        var photos = MakePhotos(3);
        // Made as ProcessPhotosView makes it, with the program's services.
        var vm = new TagPhotosViewModel("Gold Lions", [photos[0]], photos, TestApp.Get<SkiaSharpConverter>(),
            TestApp.Get<IMessageBoxService>(), TestApp.Get<IMessenger>(),
            ServiceHelper.GetService<ISystemThumbnailService>());
        var window = new Window { Content = new TagPhotosView { DataContext = vm } };
        window.Show();

        await TestWait.Until(() => vm.PhotoCollection.Count == 3 && !vm.IsLoading);

        Assert.All(vm.PhotoCollection, p => Assert.NotNull(p.ThumbnailPhotoSource));
        Assert.Equal(photos[0], Assert.Single(vm.SelectedPhotoCollection).PhotoPath);
        Assert.False(vm.SubmitCommand.CanExecute(null));
        vm.SelectedPhotoCollection.Add(vm.PhotoCollection.First(p => p.PhotoPath == photos[1]));
        Assert.True(vm.SubmitCommand.CanExecute(null));
        vm.SelectedPhotoCollection.Add(vm.PhotoCollection.First(p => p.PhotoPath == photos[2]));
        Assert.False(vm.SubmitCommand.CanExecute(null));
        window.Close();
    }
}
