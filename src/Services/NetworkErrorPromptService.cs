/*
 * Turns a failed network call into a user-facing error dialog. The exception is classified first.
 * A service-unreachable error is reported directly, while other network errors trigger an internet
 * connectivity probe whose result chooses the message. The return value tells the caller whether a
 * dialog was shown, so the caller can fall back to its own handling when it gets false.
 */
using DalveTro.Helpers;
using DalveTro.Interfaces;
using System.Threading;
using System.Threading.Tasks;

namespace DalveTro.Services;

public class NetworkErrorPromptService : INetworkErrorPromptService
{
    private readonly IMessageBoxService _messageBoxService;

    public NetworkErrorPromptService(IMessageBoxService messageBoxService)
    {
        _messageBoxService = messageBoxService;
    }

    /// <summary>
    /// The token is passed only to the connectivity probe; because ShowError is awaited, true is
    /// returned only after the user closes the dialog.
    /// </summary>
    public async Task<bool> TryShowPromptAsync(System.Exception ex, CancellationToken cancellationToken = default)
    {
        var kind = ErrorClassifier.ClassifyNetworkError(ex);
        // This is not a network error, so nothing is shown and the caller keeps handling the
        // exception.
        if (kind == NetworkErrorKind.None)
        {
            return false;
        }

        if (kind == NetworkErrorKind.EndpointUnreachable)
        {
            // The service itself is unreachable — don't probe the internet, just say so.
            await _messageBoxService.ShowError(
                "AlroVik Service Unavailable",
                "AlroVik services are currently unavailable or unreachable. Please try again shortly.");
            return true;
        }

        var probe = await NetworkConnectivityChecker.CheckInternetAsync(cancellationToken);
        switch (probe)
        {
            case InternetProbeResult.Online:
                await _messageBoxService.ShowError(
                    "Connection Error",
                    "Your internet appears to be working, but AlroVik services are unreachable. Please check VPN, firewall, DNS, or try again shortly.");
                return true;
            case InternetProbeResult.CaptivePortalOrIntercepted:
                await _messageBoxService.ShowError(
                    "Network Sign-In Required",
                    "Your network may require Wi-Fi sign-in or is redirecting traffic. Please open a browser, complete any network sign-in, then try again.");
                return true;
            case InternetProbeResult.OfflineOrBlocked:
                await _messageBoxService.ShowError(
                    "No Internet Connection",
                    "Unable to connect. Please check your internet connection, Wi-Fi, VPN, firewall, or DNS settings.");
                return true;
            // Any other probe result shows nothing and returns false.
            default:
                return false;
        }
    }
}
