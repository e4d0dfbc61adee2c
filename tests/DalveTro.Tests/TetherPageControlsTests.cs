/*
 * Drives the tether page's controls in a headless Avalonia window opened by TetherPage.OpenAsync
 * and checks that the view model follows them. One test works the monitoring switch through its
 * confirmation dialog and then the hot-folder box, which commits only when focus leaves it. The
 * other switches the roster source to a main event, loads an event's players, and switches back to
 * the CSV. Both are in the "Preferences" xUnit collection, so they never run in parallel with
 * other tests that change the page's stored settings.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DalveTro.Enums;
using DalveTro.Services;

namespace DalveTro.Tests;

/// <summary>The page's monitoring switch, hot-folder box and roster-source combo, driven as a user would.</summary>
[Collection("Preferences")]
public class TetherPageControlsTests
{
    [AvaloniaFact]
    public async Task MonitoringSwitchFollowsTheWatcherAndTheHotFolderMovesOnlyWhenTheBoxIsLeft()
    {
        // The await using disposes the page at the end: it stops watching, puts the CSV source
        // back and restores the saved settings, so later tests find the page as it was.
        await using var page = await TetherPage.OpenAsync();
        var vm = page.Vm;
        var toggle = page.Find<ToggleSwitch>("toggleFileWatcher");
        // StartMonitoringAsync clicks the switch only when it is off, so the test starts watching
        // whatever state an earlier test left.
        await page.StartMonitoringAsync();

        // Switching off asks first; Cancel keeps watching, Yes stops it.
        page.Click(toggle);
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
        // Close(false) answers the confirmation with Cancel; the switch has to spring back to
        // checked, which is waited for because the view updates through the UI dispatcher.
        DialogHost.Instance.Close(false);
        await TestWait.Until(() => toggle.IsChecked == true);
        Assert.True(vm.IsWatchingFiles);
        page.Click(toggle);
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
        DialogHost.Instance.Close(true);
        await TestWait.Until(() => !vm.IsWatchingFiles && toggle.IsChecked == false);

        // With monitoring off, a new hot folder is not watched (nor created).
        var off = Path.Combine(page.Dir.Path, "hot-off");
        vm.HotFolderPath = off;
        Assert.False(vm.IsWatchingFiles);
        Assert.False(Directory.Exists(off));

        // The settings tab's box: typing does not move the watcher; leaving the box does, once.
        await page.StartMonitoringAsync();
        // Turning monitoring on creates the hot folder that was set while it was off.
        Assert.True(Directory.Exists(off));
        // RunJobs lets the controls of the newly selected tab be built before they are searched
        // for.
        page.View.GetVisualDescendants().OfType<TabControl>().First().SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        // The box is found by its text, which still shows the current hot folder path.
        var box = page.View.GetVisualDescendants().OfType<TextBox>().Single(t => t.Text == off);
        box.Focus();
        var moved = Path.Combine(page.Dir.Path, "hot-moved");
        // Only Text changes here; HotFolderPath keeps the old path until focus leaves the box.
        box.Text = moved;
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(off, vm.HotFolderPath);
        // Moving focus to any other text box is what commits the typed path to the view model.
        page.View.GetVisualDescendants().OfType<TextBox>().First(t => t != box).Focus();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(moved, vm.HotFolderPath);
        Assert.True(vm.IsWatchingFiles && Directory.Exists(moved));
    }

    [AvaloniaFact]
    public async Task SwitchingToMainEventLoadsTheMainEventListThenAnEventsPlayers()
    {
        await using var page = await TetherPage.OpenAsync();
        var vm = page.Vm;
        // Cleared so the wait below can only pass once switching the source has reloaded the list.
        vm.MainEventsCollection.Clear();

        page.Find<ComboBox>("comboDataSource").SelectedItem = DataSourceMode.MainEvent;
        // TetherPage.Until fails at once if a message box opens, so an error while loading main
        // events shows up as that dialog's text, not as a timeout.
        await TetherPage.Until(() => vm.MainEventsCollection.Any(m => m.MainEventCode == "SPRING25"));
        Assert.True(vm.IsMainEventSource);
        Assert.False(vm.HasLoadedPlayers);

        // A photographer number, then the event: its players load from the GF API.
        page.Find<TextBox>("textBoxPhotoGrapher").Text = "1234";
        // The validity flag changes after the text does, so the event is chosen only once it is
        // set.
        await TestWait.Until(() => vm.IsValidPhotographer);
        page.Find<ComboBox>("comboMainEventSource").SelectedItem = vm.MainEventsCollection.Single(m => m.MainEventCode == "SPRING25");
        await TetherPage.Until(() => vm.HasLoadedPlayers && !vm.IsBusy);
        Assert.Equal("SPRING25", vm.SelectedMainEventSource.MainEventCode);

        page.Find<ComboBox>("comboDataSource").SelectedItem = DataSourceMode.LocalCsv;
        await TetherPage.Until(() => vm.IsLocalCsvSource && !vm.HasLoadedPlayers);
        // The photographer fields are reset here because they are not among the settings the
        // page's dispose puts back.
        vm.PhotographerNumber = "";
        vm.IsValidPhotographer = false;
    }
}
