using System.Net.Http.Json;
using DalveTro.Exceptions;
using DalveTro.Models;

namespace DalveTro.Clients;

/// <summary>
/// The GF colour-correction API: whether uploaded photos of an event (by its S3 event path,
/// "Events/...") get colour correction. Base address: <see cref="Global.GfCorrectionApiUrl"/>
/// (DALVETRO_GF_CORRECTION_API_URL); the resource is "correction" under it.
/// POST {enabled, event_path} answers {enabled, updated_at, event_path}; GET ?event_path= reads it back.
/// </summary>
public class GFCorrectionApiClient(IHttpClientFactory httpClientFactory)
{
    private const string Resource = "correction";

    /// <summary>Turns correction on or off for an event. Throws <see cref="ApiHttpException"/> when
    /// the server refuses, so a caller's retry pipeline tries again.</summary>
    public async Task<CorrectionEnabledResponse?> SetCorrectionEnabledAsync(string eventPath, bool enabled, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventPath);
        var body = new CorrectionEnabledRequest { Enabled = enabled, EventPath = eventPath };
        using var client = httpClientFactory.CreateClient(nameof(GFCorrectionApiClient));
        using var response = await client.PostAsJsonAsync(ResourceUri(), body, cancellationToken);
        return await ReadAsync(response, cancellationToken);
    }

    /// <summary>The stored setting of an event; null when the server has none for it (404).</summary>
    public async Task<CorrectionEnabledResponse?> GetCorrectionEnabledAsync(string eventPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(eventPath);
        var uri = new Uri(ResourceUri() + "?event_path=" + Uri.EscapeDataString(eventPath));
        using var client = httpClientFactory.CreateClient(nameof(GFCorrectionApiClient));
        using var response = await client.GetAsync(uri, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return null;
        return await ReadAsync(response, cancellationToken);
    }

    private static Uri ResourceUri()
    {
        var baseUrl = Global.GfCorrectionApiUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("The colour-correction API address is not set (DALVETRO_GF_CORRECTION_API_URL).");
        return new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), Resource);
    }

    private static async Task<CorrectionEnabledResponse?> ReadAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiHttpException($"The colour-correction API answered {(int)response.StatusCode}.",
                response.StatusCode, text, response.Headers.RetryAfter?.Delta);
        }

        return string.IsNullOrWhiteSpace(text) ? null : System.Text.Json.JsonSerializer.Deserialize<CorrectionEnabledResponse>(text);
    }
}
