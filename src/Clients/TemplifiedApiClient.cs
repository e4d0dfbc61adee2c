/*
 * Calls the photo-flow API over HTTP with JSON: it reads the flow-ingress configuration and posts
 * one tethered look photo together with the player's roster fields. Every request goes through
 * SendAsync. That method builds the URL from the configured base address, adds the partner key
 * from GFApiClient as X-Api-Key, and turns any non-success status into ApiHttpException carrying
 * the body and the Retry-After delay.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalveTro.Exceptions;
using DalveTro.Models;
using DalveTro.Models.Templified;

namespace DalveTro.Clients;

/// <summary>
/// The Templified API (address DALVETRO_TEMPLIFIED_API_URL, no built-in one): its flow-ingress
/// readiness and the ingest of tethered photos. Calls carry the partner's GF API key.
/// </summary>
public partial class TemplifiedApiClient(IHttpClientFactory httpClientFactory, GFApiClient gfApiClient)
{
    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive matching when
    /// reading; both request and reply bodies use them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// An empty reply is treated as an error instead of returning null.
    /// </summary>
    public async Task<TemplifiedFlowIngressConfig> GetFlowIngressConfigAsync(CancellationToken cancellationToken = default) =>
        await SendAsync<TemplifiedFlowIngressConfig>(HttpMethod.Get, "flow/ingress/config", null, cancellationToken)
        ?? throw new ApiHttpException("Templified sent no flow ingress configuration.");

    /// <summary>Sends a look's photo to the organisation's flow; a photo sent again for the same look replaces the earlier one.</summary>
    public async Task<TemplifiedAckStatus> PostFlowIngressAsync(TetherPhotoUploadJob job, CancellationToken cancellationToken = default)
    {
        var player = job.Player;
        // externalId joins the main event code, barcode and look name, so ME1, 123 and Front give
        // ME1-123-Front. With no player, both codes are empty and the id is --Front. Sending the
        // same look again yields the same id.
        var body = new
        {
            externalId = $"{player?.MainEventCode}-{player?.Barcode}-{job.PhotoLookName}",
            photoUrl = job.CurrentLookSignedUrl,
            lookName = job.PhotoLookName,
            lookIndex = job.PhotoLookIndex,
            barcode = player?.Barcode,
            firstName = player?.FirstName,
            lastName = player?.LastName,
            jerseyNumber = player?.JerseyNumber,
            ageGroup = player?.AgeGroup,
            team = player?.Team,
            mainEventCode = player?.MainEventCode,
            eventCode = player?.EventCode,
            capturedAt = job.CapturedAt,
        };
        var ack = await SendAsync<TemplifiedIngressAck>(HttpMethod.Post, "flow/ingress", body, cancellationToken);
        // Only a status of success, in any case, counts as Success; an empty reply or any other
        // status gives Failed.
        return string.Equals(ack?.Status, "success", StringComparison.OrdinalIgnoreCase) ? TemplifiedAckStatus.Success : TemplifiedAckStatus.Failed;
    }

    private async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var baseUrl = Global.TemplifiedApiUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("The Templified API address is not set (DALVETRO_TEMPLIFIED_API_URL).");

        // The base address gets a trailing slash first, so a base ending in /v1 keeps v1 when the
        // relative path is joined to it.
        using var request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), path));
        // Without a key, the header is still sent with an empty value.
        request.Headers.Add("X-Api-Key", gfApiClient.ApiKey ?? string.Empty);
        if (body is not null) request.Content = JsonContent.Create(body, options: JsonOptions);

        using var client = httpClientFactory.CreateClient(nameof(TemplifiedApiClient));
        using var response = await client.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new ApiHttpException($"Templified answered {(int)response.StatusCode}.", response.StatusCode, text, response.Headers.RetryAfter?.Delta);
        // An empty body returns default, which is null for reference types.
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions);
    }
}
