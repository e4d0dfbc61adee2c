using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using DalveTro.Interfaces;
using DalveTro.Services;
using DalveTro.ViewModels;

namespace DalveTro.Tests;

/// <summary>The Tether page's player dialogs, shown as the page shows them (MessageBoxService.ShowModal).
/// In the Preferences collection because the dialog host is one shared instance (LoginTests uses it too).</summary>
[Collection("Preferences")]
public class PhotosPlayerDialogTests
{
    /// <summary>Shows the shared dialog host in a window while the test runs.</summary>
    private static async Task InHostWindow(Func<Task> test)
    {
        var window = new Window { Content = DialogHost.Instance };
        window.Show();
        try { await test(); }
        finally
        {
            window.Content = null;
            window.Close();
        }
    }

    [AvaloniaFact]
    public Task AddPlayerNeedsBothNamesAndSaveHandsTheEntryBack() => InHostWindow(async () =>
    {
        ViewLocator.Register<AddNewPlayerViewModel, AddNewPlayerView>();
        var vm = new AddNewPlayerViewModel(null, null, null, null, null, null, null, null, null, false)
        {
            AgeGroup = "U12", Team = "Gold Lions", EventCode = "5031",
        };

        var shown = TestApp.Get<IMessageBoxService>().ShowModal(vm);
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
        vm.Jersey = "7";
        vm.FirstName = "Mia";
        Assert.False(vm.SaveCommand.CanExecute(null));
        vm.LastName = "Reyes";
        vm.SaveCommand.Execute(null);
        var result = await shown;

        Assert.Same(vm, result);
        Assert.Equal(("Mia", "Reyes", "7", "Gold Lions"), (result!.FirstName, result.LastName, result.Jersey, result.Team));
    });

    [AvaloniaFact]
    public Task EditTeamNameCancelGivesNull() => InHostWindow(async () =>
    {
        ViewLocator.Register<EditTeamNameViewModel, EditTeamNameView>();
        var vm = new EditTeamNameViewModel("Gold Lions");

        var shown = TestApp.Get<IMessageBoxService>().ShowModal(vm);
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
        vm.TeamName = "Golden Lions";
        vm.CancelCommand.Execute(null);

        Assert.Null(await shown);
    });
}
