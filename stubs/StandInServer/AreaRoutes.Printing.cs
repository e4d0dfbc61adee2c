// Stand-in for the Templified API's print-order routes that auto print calls (/templified):
// print locations, pending print orders by main event and/or routing code, acknowledgements;
// plus the order pictures (/templified/files) and a route to add an order (stand-in only).
namespace StandInServer;

public static partial class AreaRoutes
{
    static partial void MapPrinting(WebApplication app, RouteGroupBuilder gf, State state)
    {
        var tpl = app.MapGroup("/templified");

        tpl.MapGet("/print-locations", () =>
        {
            lock (state.Gate) return Results.Json(state.TemplifiedPrintLocations.ToList());
        });

        tpl.MapGet("/print-orders", (HttpRequest req, string? main_event_id, string? routing_code) =>
        {
            var origin = $"{req.Scheme}://{req.Host}";
            lock (state.Gate)
            {
                var orders = state.TemplifiedPrintOrders
                    .Where(o => o.AckStatus is null)
                    .Where(o => string.IsNullOrEmpty(main_event_id) || o.MainEventId == main_event_id)
                    .Where(o => string.IsNullOrEmpty(routing_code) || o.RoutingCode == routing_code)
                    .Select(o => new TemplifiedPrintOrder
                    {
                        PrintId = o.PrintId, OrderNumber = o.OrderNumber, PackageName = o.PackageName, Quantity = o.Quantity,
                        ImageUrl = o.ImageUrl is { } url && url.StartsWith('/') ? origin + url : o.ImageUrl,
                        FileName = o.FileName, CustomerName = o.CustomerName, MainEventId = o.MainEventId,
                        RoutingCode = o.RoutingCode, CreatedAt = o.CreatedAt,
                    })
                    .ToList();
                return Results.Json(orders);
            }
        });

        tpl.MapPost("/print-orders/{printId}/ack", (string printId, AckBody body) =>
        {
            if (body.status is not ("success" or "failed"))
                return Results.Json(new { message = "status must be success or failed" }, statusCode: 422);
            lock (state.Gate)
            {
                var order = state.TemplifiedPrintOrders.FirstOrDefault(o => o.PrintId == printId);
                if (order is null) return Results.Json(new { message = "Print order not found" }, statusCode: 404);
                order.AckStatus = body.status;
                order.AckReason = body.reason;
                return Results.Json(new { success = true });
            }
        });

        // Stand-in only: add an order, its picture sent as base64 ("image_base64").
        tpl.MapPost("/_print-orders", (NewOrderBody body) =>
        {
            lock (state.Gate)
            {
                var order = body.order;
                if (!string.IsNullOrEmpty(body.image_base64) && !string.IsNullOrEmpty(order.FileName))
                {
                    state.TemplifiedFiles[order.FileName] = Convert.FromBase64String(body.image_base64);
                    order.ImageUrl ??= "/templified/files/" + Uri.EscapeDataString(order.FileName);
                }
                state.TemplifiedPrintOrders.RemoveAll(o => o.PrintId == order.PrintId);
                state.TemplifiedPrintOrders.Add(order);
                return Results.Json(order);
            }
        });

        tpl.MapGet("/_print-orders", () =>
        {
            lock (state.Gate) return Results.Json(state.TemplifiedPrintOrders.ToList());
        });

        app.MapGet("/templified/files/{name}", (string name) =>
        {
            lock (state.Gate)
                return state.TemplifiedFiles.TryGetValue(name, out var bytes)
                    ? Results.File(bytes, "image/jpeg")
                    : Results.Json(new { message = "File not found" }, statusCode: 404);
        });
    }

    sealed record AckBody(string? status, string? reason);
    sealed record NewOrderBody(TemplifiedPrintOrder order, string? image_base64);
}
