using System.Net.Http.Json;
using System.Text.Json.Serialization;
using DalveTro.Exceptions;
using DalveTro.Interfaces;
using DalveTro.Models;
using Serilog;

namespace DalveTro.Clients;

/// <summary>
/// Posts the program's webhooks (Zapier "catch hook" URLs take any JSON body). The uploader's part
/// is <see cref="UpdateEvent"/>, posted to <see cref="ISettingsService.WebHookUrl"/> when an
/// event's upload has finished; other areas add their members in their own files.
/// </summary>
public partial class ZapierClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ISettingsService _settingsService;

    public ZapierClient(IHttpClientFactory httpClientFactory, ISettingsService settingsService)
    {
        _httpClientFactory = httpClientFactory;
        _settingsService = settingsService;
    }

    /// <summary>
    /// Tells the webhook that an event's LowRes or HiRes photos are uploaded. Does nothing when no
    /// webhook URL is set. Throws (<see cref="ApiHttpException"/>, or the transport's exception)
    /// when the post fails, so the caller's retry pipeline can try again.
    /// </summary>
    public async Task UpdateEvent(string mainEventCode, string mainEventId, string eventCode, string? eventId, UploadType uploadType,
        CancellationToken cancellationToken = default)
    {
        var url = _settingsService.WebHookUrl?.Trim();
        if (string.IsNullOrEmpty(url))
        {
            Log.Warning("No upload webhook URL is set; event {EventCode} ({UploadType}) is not posted", eventCode, uploadType);
            return;
        }

        var payload = new UploadWebhookPayload(mainEventCode, mainEventId, eventCode, eventId, uploadType.ToString(),
            Global.TenantID, DateTimeOffset.UtcNow);
        using var client = _httpClientFactory.CreateClient(nameof(ZapierClient));
        using var response = await client.PostAsJsonAsync(url, payload, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new ApiHttpException($"The webhook answered {(int)response.StatusCode}.", response.StatusCode, body,
                response.Headers.RetryAfter?.Delta);
        }

        Log.Information("Posted upload webhook for event {EventCode} ({UploadType})", eventCode, uploadType);
    }

    /// <summary>The JSON body of <see cref="UpdateEvent"/>.</summary>
    public sealed record UploadWebhookPayload(
        [property: JsonPropertyName("MainEventCode")] string MainEventCode,
        [property: JsonPropertyName("MainEventID")] string MainEventID,
        [property: JsonPropertyName("EventCode")] string EventCode,
        [property: JsonPropertyName("EventID")] string? EventID,
        [property: JsonPropertyName("UploadType")] string UploadType,
        [property: JsonPropertyName("TenantID")] string? TenantID,
        [property: JsonPropertyName("UploadedAt")] DateTimeOffset UploadedAt);
}
