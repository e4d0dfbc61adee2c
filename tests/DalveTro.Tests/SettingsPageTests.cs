using Avalonia.Headless.XUnit;
using DalveTro.Enums;
using DalveTro.Interfaces;
using DalveTro.ViewModels;

namespace DalveTro.Tests;

/// <summary>The settings page saves what it shows, and Cancel brings the saved values back.</summary>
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
        Assert.False(page.SaveSettingsCommand.CanExecute(null));

        page.PhotoStorageServer = "another-server";
        page.CancelSettingsCommand.Execute(null);
        Assert.Equal("127.0.0.1", page.PhotoStorageServer);

        page.IsLocalFolderSelected = true;
        page.SaveSettingsCommand.Execute(null);
    }
}
