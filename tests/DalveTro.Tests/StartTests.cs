using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DalveTro.Infrastructure;
using DalveTro.Services;
using DalveTro.ViewModels;

namespace DalveTro.Tests;

/// <summary>The start: the main window from the program's container, log-in, and every page from the menu.</summary>
[Collection("Preferences")]
public class StartTests
{
    /// <summary>Answers whatever prompt is open (first-run folders, pending uploads, resume auto print).</summary>
    private static bool Settled(Func<bool> condition)
    {
        while (DialogHost.Instance.IsDialogOpen)
            DialogHost.Instance.Close(false);
        return condition();
    }

    [AvaloniaFact]
    public async Task LogInShowsTheMainPageAndEachMenuItemOpensItsPage()
    {
        var window = new MainWindow();
        window.Show();
        var shell = Assert.IsType<MainWindowViewModel>(window.DataContext);
        var welcome = Assert.IsType<WelcomeViewModel>(shell.CurrentPageViewModel);

        welcome.ClientId = "demo-key-0001";
        var login = welcome.LoginCommand.ExecuteAsync(null);
        await TestWait.Until(() => Settled(() => login.IsCompleted && shell.CurrentPageViewModel is MainViewModel));
        var main = (MainViewModel)shell.CurrentPageViewModel;

        // The update check runs after log-in and offers the stand-in feed's newer version on a card.
        await TestWait.Until(() => window.GetVisualDescendants().OfType<UpdateNotificationView>().Any());

        foreach (var item in main.NavMenuItems.Where(item => item.IsVisible).Append(new("Settings", nameof(SettingsViewModel))))
        {
            main.NavigateCommand.Execute(item.TargetPage);
            await TestWait.Until(() => Settled(() => main.CurrentPageViewModel?.GetType().Name == item.TargetPage));
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(window.GetVisualDescendants().OfType<UserControl>(), view => view.DataContext == main.CurrentPageViewModel);
        }

        // The main-event picker on these pages loaded the partner's main events; choosing one loads its events.
        var picker = ServiceHelper.GetRequiredService<EventSelectionViewModel>();
        await TestWait.Until(() => picker.MainEventsCollection.Count > 0);
        picker.SelectedItem = picker.MainEventsCollection.First(mainEvent => mainEvent.MainEventID == "501");
        await TestWait.Until(() => picker.EventsCollection.Count > 0);
        Assert.All(picker.EventsCollection, e => Assert.Equal("SPRING25", e.MainEventCode));

        // The log-out button's steps, awaited, so no service is still stopping when the next test starts.
        await shell.ResetToWelcome();
        await welcome.LogoutCommand.ExecuteAsync(null);
        window.Close();
    }

    [AvaloniaFact]
    public async Task DeepLinkHandedOnByASecondStartLogsInWithTheLinksKey()
    {
        var shell = ServiceHelper.GetRequiredService<MainWindowViewModel>();
        var welcome = ServiceHelper.GetRequiredService<WelcomeViewModel>();
        welcome.ClientId = "demo-key-0001";
        await welcome.LoginCommand.ExecuteAsync(null);
        // The running copy listens as it does at start; a second start hands its link on (Program.Main).
        var activation = new ActivationManager();
        await activation.StartAsync(((App)Avalonia.Application.Current!).HandleStartupArgs);
        try
        {
            await ActivationManager.SendArgumentsToPrimaryInstance(["zaldevia://login?api=lite-key-0002"], 2000);
            await TestWait.Until(() => Settled(() => Global.TenantID == "T200" && welcome.IsLoggedIn), 30);

            Assert.True(Global.IsTetherPageAllowed);
            Assert.False(Global.IsGetOrdersPageAllowed);
        }
        finally
        {
            await activation.StopAsync();
            await shell.ResetToWelcome();
            await welcome.LogoutCommand.ExecuteAsync(null);
        }
    }
}
