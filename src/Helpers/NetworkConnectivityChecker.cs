using System.Net;

namespace DalveTro.Helpers;

public static class NetworkConnectivityChecker
{
    /// <summary>
    /// Bounds each whole probe; a response slower than 5 seconds counts as offline.
    /// </summary>
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(5);
    private static readonly string MicrosoftConnectTestUrl = Global.ConnectivityProbeUrl;
    private const string ExpectedMicrosoftConnectTestBody = "Microsoft Connect Test";

    /// <summary>
    /// Probes the Microsoft connectivity test endpoint for internet connectivity.
    /// </summary>
    public static async Task<InternetProbeResult> CheckInternetAsync(CancellationToken cancellationToken = default)
    {
        using var handler = new HttpClientHandler
        {
            // Captive portals intercept requests and redirect them to a login page.
            AllowAutoRedirect = false
        };

        using var client = new HttpClient(handler) { Timeout = ProbeTimeout };

        try
        {
            // Headers-only completion lets a redirect be judged without reading its body.
            using var response = await client.GetAsync(MicrosoftConnectTestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

            // 3xx means somebody in the middle redirected us, a captive portal typically.
            if ((int)response.StatusCode is >= 300 and < 400)
            {
                return InternetProbeResult.CaptivePortalOrIntercepted;
            }

            // Read the body and verify it matches the exact string the probe is designed
            // to detect.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Exact ordinal match after trimming surrounding whitespace. Any status that is
            // neither 3xx nor 200 with this body, such as 404 or 500, is also reported as
            // intercepted.
            if (response.StatusCode == HttpStatusCode.OK
                && string.Equals(body.Trim(), ExpectedMicrosoftConnectTestBody, StringComparison.Ordinal))
            {
                return InternetProbeResult.Online;
            }

            // 200 OK with some other body also indicates interception
            return InternetProbeResult.CaptivePortalOrIntercepted;
        }
        catch
        {
            // Covers timeouts, DNS failures, connection refusals, cancellations.
            return InternetProbeResult.OfflineOrBlocked;
        }
    }
}
