// Stand-in for the outside servers DalveTro talks to: the GF web API (/gf/api), the colour-correction
// API (/gf/correction/api), a webhook receiver (/hooks), the app update feed (/updates) and the
// connectivity probe (/connecttest.txt). Keeps in memory what it is sent, seeded from seed.json.
// Usage: dotnet StandInServer.dll [--urls http://127.0.0.1:5080] [--seed path/to/seed.json]
using System.Text.Json;
using System.Text.Json.Serialization;
using StandInServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
// Property names go out exactly as declared (no camelCase).
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);

var seedPath = builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
var state = State.Load(seedPath);
builder.Services.AddSingleton(state);
builder.Services.AddSignalR();

var app = builder.Build();
app.Logger.LogInformation("Seeded from {SeedPath}: {Partners} partners, {MainEvents} main events",
    seedPath, state.Partners.Count, state.MainEvents.Count);

app.Use(async (ctx, next) =>
{
    await next();
    app.Logger.LogInformation("{Method} {Path}{Query} -> {Status}", ctx.Request.Method, ctx.Request.Path,
        ctx.Request.QueryString, ctx.Response.StatusCode);
});

static IResult NotFound(string message) => Results.Json(new { message }, statusCode: 404);

// ---------------------------------------------------------------- GF web API (needs X-Api-Key)
var gf = app.MapGroup("/gf/api").AddEndpointFilter(async (ctx, next) =>
{
    var key = ctx.HttpContext.Request.Headers["X-Api-Key"].ToString();
    Partner? partner;
    lock (state.Gate) partner = state.Partners.FirstOrDefault(p => p.ZALDEVIAKey == key);
    if (string.IsNullOrEmpty(key) || partner is null)
        return Results.Json(new { message = "Invalid API key" }, statusCode: 401);
    ctx.HttpContext.Items["partner"] = partner;
    return await next(ctx);
});
static Partner PartnerOf(HttpContext ctx) => (Partner)ctx.Items["partner"]!;

// The paged envelope the real API wraps lists in (always one page here).
static object Paged<T>(HttpRequest req, List<T> items)
{
    var path = $"{req.Scheme}://{req.Host}{req.PathBase}{req.Path}";
    return new
    {
        data = items,
        links = new { first = path + "?page=1", last = path + "?page=1", prev = (string?)null, next = (string?)null },
        meta = new
        {
            current_page = 1, from = items.Count == 0 ? 0 : 1, last_page = 1, per_page = 100,
            to = items.Count, total = items.Count, path,
        },
    };
}

gf.MapGet("/partner", (HttpContext ctx) =>
{
    lock (state.Gate) return Results.Json(PartnerOf(ctx));
});

gf.MapGet("/main-events", (HttpContext ctx) =>
{
    var tenant = PartnerOf(ctx).TenantID;
    lock (state.Gate)
        return Results.Json(Paged(ctx.Request, state.MainEvents.Where(m => m.TenantID == tenant).Select(m => m.Info).ToList()));
});

gf.MapGet("/main-events/by-code/{mainEventCode}", (HttpContext ctx, string mainEventCode) =>
{
    var tenant = PartnerOf(ctx).TenantID;
    lock (state.Gate)
    {
        var m = state.MainEvents.FirstOrDefault(m => m.TenantID == tenant && m.Info.MainEventCode == mainEventCode);
        return m is null ? NotFound("Main event not found") : Results.Json(m.Info);
    }
});

gf.MapGet("/main-events/{mainEventId}/events", (HttpContext ctx, string mainEventId) =>
{
    var tenant = PartnerOf(ctx).TenantID;
    lock (state.Gate)
    {
        var m = state.MainEvents.FirstOrDefault(m => m.TenantID == tenant && m.Info.MainEventID == mainEventId);
        return m is null ? NotFound("Main event not found") : Results.Json(Paged(ctx.Request, m.Events.ToList()));
    }
});

gf.MapGet("/main-events/{mainEventId}/events/{eventCode}", (HttpContext ctx, string mainEventId, string eventCode) =>
{
    var tenant = PartnerOf(ctx).TenantID;
    lock (state.Gate)
    {
        var m = state.MainEvents.FirstOrDefault(m => m.TenantID == tenant && m.Info.MainEventID == mainEventId);
        if (m is null) return NotFound("Main event not found");
        var e = m.Events.FirstOrDefault(e => e.EventCode == eventCode);
        return e is null ? NotFound("Event not found") : Results.Json(e);
    }
});

gf.MapPut("/events/{eventId:int}/status", (HttpContext ctx, int eventId, StatusUpdate body) =>
{
    var tenant = PartnerOf(ctx).TenantID;
    lock (state.Gate)
    {
        var e = state.MainEvents.Where(m => m.TenantID == tenant).SelectMany(m => m.Events)
            .FirstOrDefault(e => e.EventID == eventId);
        if (e is null) return NotFound("Event not found");
        e.StatusCode = body.StatusCode;
        if (State.StatusTexts.TryGetValue(body.StatusCode, out var text)) e.ZALDEVIAStatus = text;
        if (body.IsActive is bool active) e.Active = active;
        return Results.Json(new { success = true });
    }
});

// ---------------------------------------------------------------- colour-correction API
app.MapPost("/gf/correction/api/correction", (CorrectionRequest body) =>
{
    var c = new Correction
    {
        Enabled = body.Enabled, EventPath = body.EventPath ?? "",
        UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
    };
    lock (state.Gate) state.Corrections[c.EventPath] = c;
    return Results.Json(c);
});

app.MapGet("/gf/correction/api/correction", (string? event_path) =>
{
    lock (state.Gate)
        return state.Corrections.TryGetValue(event_path ?? "", out var c) ? Results.Json(c) : NotFound("Correction not found");
});

// ---------------------------------------------------------------- webhook receiver
app.MapGet("/hooks/_received", () =>
{
    lock (state.Gate) return Results.Json(state.Hooks.ToList());
});

app.MapPost("/hooks/{**path}", async (HttpRequest req, string? path) =>
{
    using var reader = new StreamReader(req.Body);
    var hook = new ReceivedHook
    {
        Path = path ?? "", ReceivedAt = DateTimeOffset.UtcNow, ContentType = req.ContentType,
        Body = await reader.ReadToEndAsync(),
    };
    lock (state.Gate) state.Hooks.Add(hook);
    return Results.Json(new { status = "success" });
});

// ---------------------------------------------------------------- app update feed
app.MapGet("/updates/download/{file}", (string file) =>
    Results.File(new byte[64 * 1024], "application/octet-stream", file));

app.MapGet("/updates/{**path}", (HttpRequest req, string? path) =>
{
    if (path is null || !path.EndsWith("version.json", StringComparison.OrdinalIgnoreCase))
        return NotFound("Not found");
    string version;
    lock (state.Gate) version = state.UpdateLatestVersion;
    var baseUrl = $"{req.Scheme}://{req.Host}{req.PathBase}";
    return Results.Json(new { LatestVersion = version, DownloadUrl = $"{baseUrl}/updates/download/DalveTro-{version}.zip" });
});

// ---------------------------------------------------------------- connectivity probe
app.MapGet("/connecttest.txt", () => Results.Text("Microsoft Connect Test", "text/plain"));

// ---------------------------------------------------------------- test helper
app.MapGet("/_state", () =>
{
    lock (state.Gate)
        return Results.Text(JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }), "application/json");
});

AreaRoutes.MapAll(app, gf, state);

app.Run();

record StatusUpdate(
    [property: JsonPropertyName("is_active")] bool? IsActive,
    [property: JsonPropertyName("status_code")] int StatusCode);

record CorrectionRequest(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("event_path")] string? EventPath);
