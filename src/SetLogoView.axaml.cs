using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DalveTro.ViewModels;

namespace DalveTro;

/// <summary>The Set Logo page: shows the darkroom's logo and print mark and replaces either with a chosen PNG.</summary>
public partial class SetLogoView : UserControl
{
    public SetLogoView()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is SetLogoViewModel vm)
                await vm.LoadLogos();
        };
    }

    private async void ButtonSetLogo_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SetLogoViewModel vm && await PickPng("Choose the logo") is { } path)
            await vm.SetLogo(path);
    }

    private async void ButtonSetPrintMark_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SetLogoViewModel vm && await PickPng("Choose the print mark") is { } path)
            await vm.SetPrintMark(path);
    }

    private async Task<string?> PickPng(string title)
    {
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage) return null;
        var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("PNG image") { Patterns = ["*.png"] }],
        });
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }
}
