using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Helpers;
using DalveTro.Interfaces;
using DalveTro.Messages;
using DalveTro.Models;
using DalveTro.Services;
using Serilog;

namespace DalveTro.ViewModels;

/// <summary>
/// Log-in with the partner's API key. The accepted key is stored, so the next start logs in by
/// itself; log-out forgets it.
/// </summary>
public partial class WelcomeViewModel : ViewModelBase
{
    private const string ClientIdKey = "ClientId";
    private const string IsStagingKey = "IsStagingEnvironment";

    private readonly GFApiClient _gfApiClient;
    private readonly IMessenger _messenger;
    private readonly IMessageBoxService _messageBoxService;
    private readonly INetworkErrorPromptService _networkErrorPromptService;

    [ObservableProperty]
    private string? clientId;

    [ObservableProperty]
    private bool isLoginTextVisible;

    [ObservableProperty]
    private bool isLoggedIn;

    [ObservableProperty]
    private bool isBusy;

    public bool IsStaging { get; set; }

    /// <summary>Set before the page is shown again when a deep link logs in instead.</summary>
    public bool SuppressAutoLoginOnLoaded { get; set; }

    public WelcomeViewModel(GFApiClient gfApiClient, IMessenger messenger, IMessageBoxService messageBoxService, INetworkErrorPromptService networkErrorPromptService)
    {
        _gfApiClient = gfApiClient;
        _messenger = messenger;
        _messageBoxService = messageBoxService;
        _networkErrorPromptService = networkErrorPromptService;
        ClientId = Preferences.Get<string?>(ClientIdKey, null);
        IsStaging = Preferences.Get(IsStagingKey, false);
    }

    [RelayCommand]
    private async Task Login()
    {
        if (string.IsNullOrWhiteSpace(ClientId))
        {
            IsLoginTextVisible = true;
            await _messageBoxService.ShowAlert("Log in", "Enter your API key to log in.");
            return;
        }

        IsBusy = true;
        try
        {
            var apiKey = ClientId.Trim();
            var partner = await _gfApiClient.GetPartner(apiKey, IsStaging);
            ApplyPartner(partner);
            Preferences.Set(ClientIdKey, apiKey);
            Preferences.Set(IsStagingKey, IsStaging);
            IsLoggedIn = true;
            IsLoginTextVisible = false;

            // The page flags are set above, before the main window reads them on log-in.
            _messenger.Send(new PartnerDataUpdatedMessage());
            _messenger.Send(new LoginSuccessMessage());
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Log-in failed");
            IsLoginTextVisible = true;
            if (ErrorClassifier.IsAuthenticationError(ex))
                await _messageBoxService.ShowError("Log in failed", "The API key was not accepted. Check the key and try again.");
            else if (!await _networkErrorPromptService.TryShowPromptAsync(ex))
                await _messageBoxService.ShowError("Log in failed", ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task Logout()
    {
        _gfApiClient.SignOut();
        Preferences.Set<string?>(ClientIdKey, null);
        ClientId = null;
        IsLoggedIn = false;
        IsLoginTextVisible = false;
        // The page flags stay until the next log-in replaces them: the log-out that follows stops
        // the services those pages started.
        Global.TenantID = Global.TenantInitials = Global.TenantName = null;
        return Task.CompletedTask;
    }

    /// <summary>The deep link's log-in: whoever is logged in is logged out first.</summary>
    public async Task LogoutAndLoginAsync(string apiKey, bool isStaging)
    {
        await LogoutCommand.ExecuteAsync(null);
        ClientId = apiKey;
        IsStaging = isStaging;
        await LoginCommand.ExecuteAsync(null);
    }

    private static void ApplyPartner(Partners partner)
    {
        Global.TenantID = partner.TenantID;
        Global.TenantInitials = partner.TenantInitials;
        Global.TenantName = partner.TenantName;
        Global.AppType = Enum.TryParse<ZALDEVIAAppType>(partner.Type, true, out var appType) ? appType : ZALDEVIAAppType.Standard;
        Global.IsGalriRio = string.Equals(partner.Type, "GalriRio", StringComparison.OrdinalIgnoreCase);

        bool Allowed(string page) => partner.Pages?.Contains(page, StringComparer.OrdinalIgnoreCase) == true;
        Global.IsTetherPageAllowed = Allowed("Tether");
        Global.IsGetOrdersPageAllowed = Allowed("GetOrders");
        Global.IsAutoPrintPageAllowed = Allowed("AutoPrint");
        Global.IsTeamPhotosPageAllowed = Allowed("TeamPhotos");
        Global.IsOnSitePrintingPageAllowed = Allowed("OnSitePrinting");
        Global.IsSetLogoPageAllowed = Allowed("SetLogo");
    }
}
