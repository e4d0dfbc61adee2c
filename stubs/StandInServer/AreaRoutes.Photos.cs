// Stand-in for the GF web API's order routes (list unfulfilled, one order, set fulfilment), the
// seed's photos for S3, and remove.bg (POST /removebg/v1.0/removebg). There is no model here:
// remove.bg answers with the uploaded picture as a PNG, cropped to the part that differs from the
// corner colour when asked.
using System.Text.Json.Serialization;
using SkiaSharp;

namespace StandInServer;

public static partial class AreaRoutes
{
    static partial void MapPhotos(WebApplication app, RouteGroupBuilder gf, State state)
    {
        lock (state.Gate) state.SeedPhotos();

        static IResult OrderNotFound() => Results.Json(new { message = "Order not found" }, statusCode: 404);
        bool OwnsMainEvent(HttpContext ctx, string mainEventId) =>
            state.MainEvents.Any(m => m.TenantID == ((Partner)ctx.Items["partner"]!).TenantID && m.Info.MainEventID == mainEventId);

        // ?fulfillment=unfulfilled keeps the orders whose fulfilment is unset or 0.
        gf.MapGet("/main-events/{mainEventId}/orders", (HttpContext ctx, string mainEventId, string? fulfillment) =>
        {
            lock (state.Gate)
            {
                if (!OwnsMainEvent(ctx, mainEventId)) return Results.Json(new { message = "Main event not found" }, statusCode: 404);
                var orders = state.Orders.Where(o => o.MainEventID == mainEventId)
                    .Where(o => fulfillment != "unfulfilled" || (o.Fulfillment ?? 0) == 0).ToList();
                return Results.Json(new { data = orders, meta = new { current_page = 1, last_page = 1, total = orders.Count } });
            }
        });

        gf.MapGet("/main-events/{mainEventId}/orders/{invoiceNumber}", (HttpContext ctx, string mainEventId, string invoiceNumber) =>
        {
            lock (state.Gate)
            {
                var order = state.Orders.FirstOrDefault(o => o.MainEventID == mainEventId && o.InvoiceNumber == invoiceNumber);
                return order is null || !OwnsMainEvent(ctx, mainEventId) ? OrderNotFound() : Results.Json(order);
            }
        });

        gf.MapPut("/main-events/{mainEventId}/orders/{invoiceNumber}/fulfillment",
            (HttpContext ctx, string mainEventId, string invoiceNumber, FulfillmentUpdate body) =>
        {
            lock (state.Gate)
            {
                var order = state.Orders.FirstOrDefault(o => o.MainEventID == mainEventId && o.InvoiceNumber == invoiceNumber);
                if (order is null || !OwnsMainEvent(ctx, mainEventId)) return OrderNotFound();
                order.Fulfillment = body.Fulfillment;
                return Results.Json(order);
            }
        });

        // The seed's photos, which start-standins.sh puts in the hi-res bucket: the hi-res key of
        // every order image (its path with "Thumbs" swapped for "HiRes", as Get Orders reads it),
        // one a line, and a JPEG for a key: a white picture with a subject of the key's own colour.
        app.MapGet("/_seed/hires-keys", () =>
        {
            lock (state.Gate)
                return Results.Text(string.Join("\n", state.Orders.SelectMany(o => o.Packages ?? []).SelectMany(p => p.Images ?? [])
                    .Select(i => i.ImagePath!.Replace("Thumbs", "HiRes")).Distinct()) + "\n");
        });
        app.MapGet("/_seed/photo", (string key) =>
        {
            using var bitmap = new SKBitmap(120, 80);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                var hue = (uint)key.Aggregate(17, (h, c) => h * 31 + c) % 360;
                using var paint = new SKPaint { Color = SKColor.FromHsl(hue, 80, 40) };
                canvas.DrawRect(new SKRect(32, 16, 80, 64), paint); // on JPEG block edges: a clean 48x48 subject
            }
            using var jpeg = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
            return Results.File(jpeg.ToArray(), "image/jpeg");
        });

        app.MapPost("/removebg/v1.0/removebg", async (HttpRequest req) =>
        {
            static IResult Error(int status, string title) => Results.Json(new { errors = new[] { new { title } } }, statusCode: status);
            if (string.IsNullOrEmpty(req.Headers["X-Api-Key"].ToString())) return Error(403, "Missing API Key");
            if (!req.HasFormContentType) return Error(400, "No image given");
            var form = await req.ReadFormAsync();

            byte[] bytes;
            if (form.Files["image_file"] is { } file)
            {
                using var ms = new MemoryStream();
                await file.CopyToAsync(ms);
                bytes = ms.ToArray();
            }
            else if (form["image_url"].ToString() is { Length: > 0 } url)
            {
                using var http = new HttpClient();
                using var got = await http.GetAsync(url);
                if (!got.IsSuccessStatusCode) return Error(400, "Failed to download image from URL");
                bytes = await got.Content.ReadAsByteArrayAsync();
            }
            else return Error(400, "No image given");

            using var codec = SKCodec.Create(new SKMemoryStream(bytes));
            if (codec is null) { app.Logger.LogWarning("remove.bg: not a picture: {Start}", System.Text.Encoding.UTF8.GetString(bytes.Take(300).ToArray())); return Error(400, "Failed to read image"); }
            using var bitmap = SKBitmap.Decode(codec);
            var area = form["crop"] == "true" ? SubjectBounds(bitmap) : new SKRectI(0, 0, bitmap.Width, bitmap.Height);
            using var image = SKImage.FromBitmap(bitmap);
            using var cropped = image.Subset(area);
            using var png = cropped.Encode(SKEncodedImageFormat.Png, 100);
            return Results.File(png.ToArray(), "image/png");
        });
    }

    /// <summary>Bounds of the pixels that differ from the top-left pixel (the "background"); all of it when none do.</summary>
    static SKRectI SubjectBounds(SKBitmap bitmap)
    {
        var background = bitmap.GetPixel(0, 0);
        int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
        for (var y = 0; y < bitmap.Height; y++)
            for (var x = 0; x < bitmap.Width; x++)
            {
                var c = bitmap.GetPixel(x, y);
                if (Math.Abs(c.Red - background.Red) + Math.Abs(c.Green - background.Green) + Math.Abs(c.Blue - background.Blue) <= 48) continue;
                left = Math.Min(left, x); top = Math.Min(top, y); right = Math.Max(right, x); bottom = Math.Max(bottom, y);
            }
        return right < 0 ? new SKRectI(0, 0, bitmap.Width, bitmap.Height) : new SKRectI(left, top, right + 1, bottom + 1);
    }
}

record FulfillmentUpdate([property: JsonPropertyName("fulfillment")] int Fulfillment);
