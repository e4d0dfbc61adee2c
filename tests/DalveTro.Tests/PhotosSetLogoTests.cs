using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DalveTro.Services;
using DalveTro.ViewModels;

namespace DalveTro.Tests;

/// <summary>The Set Logo page without the darkroom's logo drive (X:), as on this machine.
/// In the Preferences collection because the dialog host is one shared instance.</summary>
[Collection("Preferences")]
public class PhotosSetLogoTests
{
    [AvaloniaFact]
    public async Task MissingLogoDriveAsksToRetryOrContinue()
    {
        var vm = TestApp.Get<SetLogoViewModel>();
        var window = new Window { Content = new SetLogoView { DataContext = vm } };
        window.Show();

        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
        DialogHost.Instance.Close(false); // Continue

        await TestWait.Until(() => !DialogHost.Instance.IsDialogOpen);
        Assert.Null(vm.Logo);
        window.Close();
    }
}
