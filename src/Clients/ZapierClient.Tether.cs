/*
 * Posts one tethered photo job as a flat JSON object to the tether webhook URL taken from
 * settings. The URL is checked before anything is built. The payload mixes job fields with the
 * player's roster fields, and a non-success status becomes ApiHttpException carrying the status,
 * body and Retry-After delay.
 */
using System.Net.Http.Json;
using DalveTro.Exceptions;
using DalveTro.Models;

namespace DalveTro.Clients;

/// <summary>Tethered shooting: one accepted photo posted to the tether webhook (TetherWebHookUrl).</summary>
public partial class ZapierClient
{
    /// <summary>
    /// Posts the photo job. Throws <see cref="WebhookConfigurationException"/> when the webhook is on
    /// but its URL is unusable, <see cref="ApiHttpException"/> when the receiver answers an error.
    /// </summary>
    public async Task PostTetherPhotoAsync(TetherPhotoUploadJob job, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        // Surrounding spaces are trimmed first, so a URL made only of spaces counts as unset.
        var url = _settingsService.TetherWebHookUrl?.Trim();
        if (string.IsNullOrEmpty(url))
            throw new WebhookConfigurationException("The webhook is turned on but no webhook URL is set. Enter it in the Tether settings.");
        // Only absolute http or https addresses pass; a relative path or another scheme is refused
        // before any request is made.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new WebhookConfigurationException($"The webhook URL \"{url}\" is not a valid http(s) address. Correct it in the Tether settings.");

        var player = job.Player;
        // Keys are sent exactly as written. Player fields are null when the job has no player, and
        // TenantId falls back to the global tenant.
        var payload = new Dictionary<string, object?>
        {
            ["JobId"] = job.JobId,
            ["TenantId"] = job.TenantId ?? Global.TenantID,
            ["EventName"] = job.EventName,
            ["Barcode"] = player?.Barcode,
            ["FirstName"] = player?.FirstName,
            ["LastName"] = player?.LastName,
            ["JerseyNumber"] = player?.JerseyNumber,
            ["AgeGroup"] = player?.AgeGroup,
            ["Team"] = player?.Team,
            ["MainEventCode"] = player?.MainEventCode,
            ["EventCode"] = player?.EventCode,
            ["ParentPhone"] = player?.ParentPhone,
            ["PhotoLookName"] = job.PhotoLookName,
            ["PhotoLookIndex"] = job.PhotoLookIndex,
            ["PhotoUrl"] = job.CurrentLookSignedUrl,
            ["SortedImagePath"] = job.SortedImagePath,
            ["PhotoSequence"] = job.PhotoSequence,
            ["PhotographerNumber"] = job.PhotographerNumber,
            ["DeviceId"] = job.DeviceId,
            ["DeviceName"] = job.DeviceName,
            ["CapturedAt"] = job.CapturedAt,
        };

        using var client = _httpClientFactory.CreateClient(nameof(ZapierClient));
        // The timeout is set on this call's own client before its only request; without one, the
        // factory's configured timeout applies.
        if (timeout is { } t) client.Timeout = t;
        using var response = await client.PostAsJsonAsync(uri, payload, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // The body is read only on failure, so that it can be carried in the exception.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new ApiHttpException($"The webhook answered {(int)response.StatusCode}.", response.StatusCode, body,
                response.Headers.RetryAfter?.Delta);
        }
    }
}
