using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Messages;
using DalveTro.Services;
using DalveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace DalveTro.Tests;

/// <summary>Log-in on the welcome page against the GF API stand-in (seed key demo-key-0001).</summary>
[Collection("Preferences")]
public class LoginTests
{
    private readonly StrongReferenceMessenger _messenger = new();

    private WelcomeViewModel CreateWelcome()
    {
        var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        var messageBox = new MessageBoxService();
        return new WelcomeViewModel(new GFApiClient(http), _messenger, messageBox, new NetworkErrorPromptService(messageBox));
    }

    [AvaloniaFact]
    public async Task GoodKeyFillsTheTenantAndAnnouncesTheLogin()
    {
        var announced = false;
        _messenger.Register<LoginSuccessMessage>(this, (_, _) => announced = true);
        var welcome = CreateWelcome();
        welcome.ClientId = "demo-key-0001";

        await welcome.LoginCommand.ExecuteAsync(null);

        Assert.True(welcome.IsLoggedIn);
        Assert.True(announced);
        Assert.Equal("T100", Global.TenantID);
        Assert.True(Global.IsTetherPageAllowed && Global.IsOnSitePrintingPageAllowed);
        Assert.Equal("demo-key-0001", CreateWelcome().ClientId);

        await welcome.LogoutCommand.ExecuteAsync(null);
        Assert.Null(Global.TenantID);
        Assert.Null(CreateWelcome().ClientId);
    }

    [AvaloniaFact]
    public async Task WrongKeyShowsAnErrorAndStaysLoggedOut()
    {
        var welcome = CreateWelcome();
        welcome.ClientId = "not-a-key";

        var login = welcome.LoginCommand.ExecuteAsync(null);
        await TestWait.Until(() => DialogHost.Instance.IsDialogOpen);
        DialogHost.Instance.Close(true);
        await login;

        Assert.False(welcome.IsLoggedIn);
        Assert.Null(Global.TenantID);
        Assert.True(welcome.IsLoginTextVisible);
    }
}
