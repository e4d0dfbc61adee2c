using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DalveTro.Exceptions;
using DalveTro.Models;

namespace DalveTro.Clients;

/// <summary>
/// The GF web API. Every call carries the partner's API key, which <see cref="GetPartner"/> sets
/// once the server accepts it. Production and staging are two settings
/// (<see cref="Global.GfApiUrl"/>, <see cref="Global.GfStagingApiUrl"/>).
/// </summary>
public partial class GFApiClient(IHttpClientFactory httpClientFactory)
{
    private string? _apiKey;
    private bool _isStaging;

    public string? ApiKey => _apiKey;
    public bool IsStaging => _isStaging;

    /// <summary>Looks up the partner of an API key; on success later calls use that key.</summary>
    public async Task<Partners> GetPartner(string apiKey, bool isStaging = false)
    {
        var partner = await SendAsync<Partners>(HttpMethod.Get, "partner", null, apiKey, isStaging)
                      ?? throw new ApiHttpException("The server sent no partner data.");
        _apiKey = apiKey;
        _isStaging = isStaging;
        return partner;
    }

    public void SignOut() => _apiKey = null;

    public async Task<List<MainEvents>> GetMainEvents() =>
        (await SendAsync<ApiResponse<List<MainEvents>>>(HttpMethod.Get, "main-events"))?.Data ?? [];

    public async Task<MainEvents> GetMainEvent(string mainEventCode) =>
        await SendAsync<MainEvents>(HttpMethod.Get, $"main-events/by-code/{Uri.EscapeDataString(mainEventCode)}")
        ?? throw new ApiHttpException("Main event not found", HttpStatusCode.NotFound);

    public async Task<IEnumerable<Event>> GetAllEvents(string? mainEventId) =>
        (await SendAsync<ApiResponse<List<Event>>>(HttpMethod.Get, $"main-events/{Uri.EscapeDataString(mainEventId ?? string.Empty)}/events"))?.Data ?? [];

    public Task<Event?> GetEvent(string? mainEventId, string? eventCode, CancellationToken cancellationToken = default) =>
        SendAsync<Event>(HttpMethod.Get, $"main-events/{Uri.EscapeDataString(mainEventId ?? string.Empty)}/events/{Uri.EscapeDataString(eventCode ?? string.Empty)}",
            cancellationToken: cancellationToken);

    public async Task<bool> UpdateEventStatus(string eventId, bool? isActive, int statusCode, CancellationToken cancellationToken = default)
    {
        var reply = await SendAsync<JsonElement>(HttpMethod.Put, $"events/{Uri.EscapeDataString(eventId)}/status",
            new Dictionary<string, object?> { ["is_active"] = isActive, ["status_code"] = statusCode }, cancellationToken: cancellationToken);
        return reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("success", out var success) && success.GetBoolean();
    }

    internal async Task<T?> SendAsync<T>(HttpMethod method, string path, object? body = null, string? apiKey = null, bool? isStaging = null,
        CancellationToken cancellationToken = default)
    {
        var baseUrl = (isStaging ?? _isStaging) ? Global.GfStagingApiUrl : Global.GfApiUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("The GF API address is not set (DALVETRO_GF_API_URL).");

        using var request = new HttpRequestMessage(method, new Uri(new Uri(baseUrl.TrimEnd('/') + "/"), path));
        request.Headers.Add("X-Api-Key", apiKey ?? _apiKey ?? string.Empty);
        if (body is not null)
            request.Content = JsonContent.Create(body);

        using var client = httpClientFactory.CreateClient(nameof(GFApiClient));
        using var response = await client.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiHttpException(ReadMessage(text) ?? $"The server answered {(int)response.StatusCode}.",
                response.StatusCode, text, response.Headers.RetryAfter?.Delta);
        }

        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text);
    }

    private static string? ReadMessage(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.TryGetProperty("message", out var message) ? message.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
