/*
 * Wraps the print endpoints: listing print locations, listing pending print orders with optional
 * main-event and routing-code query filters, and posting an acknowledgement for one order, all
 * through the shared SendAsync.
 */
using DalveTro.Models.Templified;

namespace DalveTro.Clients;

/// <summary>The Templified API's print orders: print locations, the pending orders of a main event and/or location, and their acknowledgement.</summary>
public partial class TemplifiedApiClient
{
    /// <summary>
    /// An empty reply body gives null, which becomes an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TemplifiedPrintLocation>> GetPrintLocationsAsync(CancellationToken cancellationToken = default) =>
        await SendAsync<List<TemplifiedPrintLocation>>(HttpMethod.Get, "print-locations", null, cancellationToken) ?? [];

    /// <summary>The orders not yet acknowledged; a null filter is left out.</summary>
    public async Task<IReadOnlyList<TemplifiedPrintOrder>> GetPrintOrdersAsync(string? mainEventId, string? routingCode, CancellationToken cancellationToken = default)
    {
        // Blank filters are left out of the query, and each value is escaped; with both blank, the
        // plain print-orders path is requested.
        var query = new List<string>();
        if (!string.IsNullOrWhiteSpace(mainEventId)) query.Add($"main_event_id={Uri.EscapeDataString(mainEventId)}");
        if (!string.IsNullOrWhiteSpace(routingCode)) query.Add($"routing_code={Uri.EscapeDataString(routingCode)}");
        var path = query.Count == 0 ? "print-orders" : "print-orders?" + string.Join('&', query);
        return await SendAsync<List<TemplifiedPrintOrder>>(HttpMethod.Get, path, null, cancellationToken) ?? [];
    }

    /// <summary>
    /// Any status other than Success is sent as failed, and a null reason is still sent as JSON
    /// null. The reply is discarded; failures surface only as the exceptions SendAsync throws.
    /// </summary>
    public Task AcknowledgePrintOrderAsync(string printId, TemplifiedAckStatus status, string? reason = null, CancellationToken cancellationToken = default) =>
        SendAsync<System.Text.Json.JsonElement>(HttpMethod.Post, $"print-orders/{Uri.EscapeDataString(printId)}/ack",
            new Dictionary<string, object?> { ["status"] = status == TemplifiedAckStatus.Success ? "success" : "failed", ["reason"] = reason },
            cancellationToken);
}
