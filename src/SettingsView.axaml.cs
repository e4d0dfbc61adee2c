using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;

namespace DalveTro;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }

    /// <summary>Puts the chosen folder into the text box that the button names in its Tag.</summary>
    private async void BrowseFolderClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: TextBox target } || TopLevel.GetTopLevel(this)?.StorageProvider is not { } storage)
            return;

        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { AllowMultiple = false });
        if (folders.Count > 0 && folders[0].TryGetLocalPath() is { } path)
            target.Text = path;
    }
}
