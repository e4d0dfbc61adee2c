/*
 * Logs in on the welcome page with the seed key and with a wrong key, through the test app's
 * shared services. A good key fills the tenant and the page permissions in Global, sends a
 * LoginSuccessMessage and stores the key. Logging out clears both, as a freshly built welcome page
 * shows.
 */
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Messages;
using DalveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DalveTro.Tests;

/// <summary>Log-in on the welcome page against the GF API stand-in (seed key demo-key-0001).</summary>
[Collection("Preferences")]
public class LoginTests
{
    /// <summary>The welcome page as the program opens it again after a restart: it reads the stored key.</summary>
    private static WelcomeViewModel Reopened() => ActivatorUtilities.CreateInstance<WelcomeViewModel>(TestApp.Services);

    [AvaloniaFact]
    public async Task GoodKeyFillsTheTenantAndAnnouncesTheLogin()
    {
        var announced = false;
        var messenger = TestApp.Get<IMessenger>();
        // Registering the test itself as recipient lets the finally block remove it with
        // UnregisterAll, so later logins do not reach this handler.
        messenger.Register<LoginSuccessMessage>(this, (_, _) => announced = true);
        var welcome = TestApp.Get<WelcomeViewModel>();
        welcome.ClientId = "demo-key-0001";
        try
        {
            await welcome.LoginCommand.ExecuteAsync(null);

            Assert.True(welcome.IsLoggedIn);
            Assert.True(announced);
            Assert.Equal("T100", Global.TenantID);
            Assert.True(Global.IsTetherPageAllowed && Global.IsOnSitePrintingPageAllowed);
            // A new WelcomeViewModel reads the stored key, so this checks that the key was
            // persisted rather than only held by this instance.
            Assert.Equal("demo-key-0001", Reopened().ClientId);

            await welcome.LogoutCommand.ExecuteAsync(null);
            Assert.Null(Global.TenantID);
            Assert.Null(Reopened().ClientId);
        }
        finally
        {
            messenger.UnregisterAll(this);
        }
    }

    [AvaloniaFact]
    public async Task WrongKeyShowsAnErrorAndStaysLoggedOut()
    {
        var welcome = TestApp.Get<WelcomeViewModel>();
        welcome.ClientId = "not-a-key";

        // The failed login opens an error dialog; AnsweringTheDialog closes it so the command can
        // complete.
        await TestWait.AnsweringTheDialog(welcome.LoginCommand.ExecuteAsync(null));

        Assert.False(welcome.IsLoggedIn);
        Assert.Null(Global.TenantID);
        Assert.True(welcome.IsLoginTextVisible);
    }
}
