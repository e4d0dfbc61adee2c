using System.Net;
using DalveTro.Exceptions;
using DalveTro.Models;

namespace DalveTro.Clients;

/// <summary>The GF web API's orders of a main event: the unfulfilled ones, one order, its fulfilment.</summary>
public partial class GFApiClient
{
    public async Task<List<Order>> GetUnfulfilledOrders(string mainEventID) =>
        (await SendAsync<ApiResponse<List<Order>>>(HttpMethod.Get, $"main-events/{Uri.EscapeDataString(mainEventID ?? string.Empty)}/orders?fulfillment=unfulfilled"))?.Data ?? [];

    /// <summary>An unknown invoice throws an HttpRequestException whose message is exactly "Order not found".</summary>
    public async Task<Order> GetOrder(string mainEventID, string invoiceNumber)
    {
        try
        {
            return await SendAsync<Order>(HttpMethod.Get, OrderPath(mainEventID, invoiceNumber))
                   ?? throw new ApiHttpException("Order not found", HttpStatusCode.NotFound);
        }
        catch (ApiHttpException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            throw new ApiHttpException("Order not found", ex.StatusCode, ex.ResponseBody, innerException: ex);
        }
    }

    public Task UpdateOrderFulfillmentStatus(string mainEventID, string invoiceNumber, int fulfillment) =>
        SendAsync<Order>(HttpMethod.Put, OrderPath(mainEventID, invoiceNumber) + "/fulfillment",
            new Dictionary<string, object?> { ["fulfillment"] = fulfillment });

    private static string OrderPath(string mainEventID, string invoiceNumber) =>
        $"main-events/{Uri.EscapeDataString(mainEventID ?? string.Empty)}/orders/{Uri.EscapeDataString(invoiceNumber ?? string.Empty)}";
}
