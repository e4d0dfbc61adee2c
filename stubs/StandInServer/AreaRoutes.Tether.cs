// Stand-in for the tethered-shooting servers: the GF API's main-event rosters (/gf/api/main-events/{id}/players),
// Google sign-in (/google/oauth: grants a code and a token to anyone), the Google Sheets API v4 "values"
// calls (/google/sheets/v4), the Templified API's flow ingress (/templified) and the queue hub (/hubs/queue).
using System.Text.Json;
using System.Text.RegularExpressions;

namespace StandInServer;

public static partial class AreaRoutes
{
    static partial void MapTether(WebApplication app, RouteGroupBuilder gf, State state)
    {
        // ------------------------------------------------------------ GF API: main-event rosters
        List<TetherPlayer>? RosterOf(HttpContext ctx, string mainEventId)
        {
            var tenant = ((Partner)ctx.Items["partner"]!).TenantID;
            if (!state.MainEvents.Any(m => m.TenantID == tenant && m.Info.MainEventID == mainEventId)) return null;
            if (!state.MainEventPlayers.TryGetValue(mainEventId, out var roster))
                state.MainEventPlayers[mainEventId] = roster = new List<TetherPlayer>();
            return roster;
        }

        IResult NotFound(string message) => Results.Json(new { message }, statusCode: 404);

        gf.MapGet("/main-events/{mainEventId}/players", (HttpContext ctx, string mainEventId) =>
        {
            lock (state.Gate)
            {
                var roster = RosterOf(ctx, mainEventId);
                return roster is null ? NotFound("Main event not found") : Results.Json(new { data = roster.OrderBy(p => p.RowNumber).ToList() });
            }
        });

        gf.MapPost("/main-events/{mainEventId}/players", (HttpContext ctx, string mainEventId, TetherPlayer player) =>
        {
            lock (state.Gate)
            {
                var roster = RosterOf(ctx, mainEventId);
                if (roster is null) return NotFound("Main event not found");
                // The server numbers the row, and the barcode is the row number ("D4").
                player.RowNumber = roster.Count == 0 ? 1 : roster.Max(p => p.RowNumber) + 1;
                player.Barcode = player.RowNumber.ToString("D4");
                roster.Add(player);
                return Results.Json(player);
            }
        });

        gf.MapPut("/main-events/{mainEventId}/players/team", (HttpContext ctx, string mainEventId, TeamRename body) =>
        {
            lock (state.Gate)
            {
                var roster = RosterOf(ctx, mainEventId);
                if (roster is null) return NotFound("Main event not found");
                foreach (var p in roster.Where(p => body.RowNumbers.Contains(p.RowNumber))) p.Team = body.Team;
                return Results.Json(new { success = true });
            }
        });

        gf.MapPut("/main-events/{mainEventId}/players/{rowNumber:int}", (HttpContext ctx, string mainEventId, int rowNumber, TetherPlayer player) =>
        {
            lock (state.Gate)
            {
                var roster = RosterOf(ctx, mainEventId);
                if (roster is null) return NotFound("Main event not found");
                var index = roster.FindIndex(p => p.RowNumber == rowNumber);
                if (index < 0) return NotFound("Player not found");
                player.RowNumber = rowNumber;
                roster[index] = player;
                return Results.Json(player);
            }
        });

        // ------------------------------------------------------------ Google sign-in
        app.MapGet("/google/oauth/auth", (HttpRequest req) =>
        {
            // Google shows a sign-in and consent page and checks client_id and the registered
            // redirect_uri first; this stub skips both and sends a fresh code straight back to
            // whatever redirect_uri was given.
            var redirect = req.Query["redirect_uri"].ToString();
            var query = $"code=standin-code-{Guid.NewGuid():N}";
            if (req.Query.TryGetValue("state", out var s)) query += "&state=" + Uri.EscapeDataString(s.ToString());
            return Results.Redirect(redirect + (redirect.Contains('?') ? "&" : "?") + query);
        });

        app.MapPost("/google/oauth/token", async (HttpRequest req) =>
        {
            // Google's token endpoint checks the code or refresh token and the client credentials;
            // this stub reads only grant_type and scope and issues a new token for any request.
            var form = await req.ReadFormAsync();
            var token = $"standin-access-{Guid.NewGuid():N}";
            lock (state.Gate) state.GoogleAccessTokens.Add(token);
            var grant = form["grant_type"].ToString();
            return Results.Json(new Dictionary<string, object?>
            {
                ["access_token"] = token,
                ["token_type"] = "Bearer",
                ["expires_in"] = 3600,
                ["scope"] = form["scope"].ToString(),
                ["refresh_token"] = grant == "authorization_code" ? $"standin-refresh-{Guid.NewGuid():N}" : null,
            });
        });

        // ------------------------------------------------------------ Google Sheets API v4 values
        bool Authorized(HttpRequest req) =>
            req.Headers.Authorization.ToString() is { } auth && auth.StartsWith("Bearer ") && auth.Length > "Bearer ".Length;

        IResult Unauthenticated() => Results.Json(new { error = new { code = 401, message = "Request is missing a valid access token.", status = "UNAUTHENTICATED" } }, statusCode: 401);

        IResult SheetNotFound() => Results.Json(new { error = new { code = 404, message = "Requested entity was not found.", status = "NOT_FOUND" } }, statusCode: 404);

        var sheets = app.MapGroup("/google/sheets/v4/spreadsheets/{spreadsheetId}/values");

        sheets.MapGet("/{range}", (HttpRequest req, string spreadsheetId, string range) =>
        {
            // Google rejects access tokens it did not issue or that have expired, and returns only
            // the cells inside the range; this stub accepts any non-empty Bearer value and returns
            // whole stored rows.
            if (!Authorized(req)) return Unauthenticated();
            lock (state.Gate)
            {
                if (!state.Sheets.TryGetValue(spreadsheetId, out var rows)) return SheetNotFound();
                var (first, last) = RowsOf(range);
                var values = rows.Skip(first - 1).Take(last is null ? int.MaxValue : last.Value - first + 1)
                    .Select(r => Trimmed(r)).ToList();
                return Results.Json(new { range, majorDimension = "ROWS", values });
            }
        });

        sheets.MapPut("/{range}", (HttpRequest req, string spreadsheetId, string range, ValueRange body) =>
        {
            // Google requires a valueInputOption query parameter here and also reports
            // updatedColumns and updatedCells; this stub ignores the parameter, stores each value
            // as text and reports only updatedRows.
            if (!Authorized(req)) return Unauthenticated();
            lock (state.Gate)
            {
                if (!state.Sheets.TryGetValue(spreadsheetId, out var rows)) return SheetNotFound();
                var (first, _) = RowsOf(range);
                // The range's first column letter, e.g. "F2" writes from column F on.
                var column = Regex.Match(range, @"^(?:.*!)?([A-Z])").Groups[1].Value is [var letter] ? letter - 'A' : 0;
                for (var i = 0; i < body.values.Count; i++)
                {
                    var index = first - 1 + i;
                    while (rows.Count <= index) rows.Add(new List<string>());
                    var cells = body.values[i].Select(Cell).ToList();
                    while (rows[index].Count < column + cells.Count) rows[index].Add(string.Empty);
                    for (var c = 0; c < cells.Count; c++) rows[index][column + c] = cells[c];
                }

                return Results.Json(new { spreadsheetId, updatedRange = range, updatedRows = body.values.Count });
            }
        });

        // POST .../values/{range}:append
        sheets.MapPost("/{range}", (HttpRequest req, string spreadsheetId, string range, ValueRange body) =>
        {
            if (!Authorized(req)) return Unauthenticated();
            if (!range.EndsWith(":append")) return SheetNotFound();
            lock (state.Gate)
            {
                if (!state.Sheets.TryGetValue(spreadsheetId, out var rows)) return SheetNotFound();
                // Google appends after the table it finds within the range; this stub always adds
                // the rows after the last stored row, from column A, and reports Sheet1 and
                // columns A to N whatever was sent.
                var firstNew = rows.Count + 1;
                rows.AddRange(body.values.Select(r => r.Select(Cell).ToList()));
                var lastNew = rows.Count;
                return Results.Json(new { spreadsheetId, updates = new { spreadsheetId, updatedRange = $"Sheet1!A{firstNew}:N{lastNew}", updatedRows = body.values.Count } });
            }
        });

        // ------------------------------------------------------------ SignalR queue hub (QueueHub.cs)
        app.MapHub<QueueHub>("/hubs/queue");

        // ------------------------------------------------------------ Templified API
        Partner? TemplifiedPartner(HttpRequest req)
        {
            var key = req.Headers["X-Api-Key"].ToString();
            lock (state.Gate) return state.Partners.FirstOrDefault(p => p.ZALDEVIAKey == key && key.Length > 0);
        }

        app.MapGet("/templified/flow/ingress/config", (HttpRequest req) =>
            TemplifiedPartner(req) is { } partner
                ? Results.Json(new { organization = new { name = partner.TenantName }, ingress = new { ready = true } })
                : Results.Json(new { message = "Invalid API key" }, statusCode: 401));

        app.MapPost("/templified/flow/ingress", async (HttpRequest req) =>
        {
            if (TemplifiedPartner(req) is null) return Results.Json(new { message = "Invalid API key" }, statusCode: 401);
            using var reader = new StreamReader(req.Body);
            var body = await reader.ReadToEndAsync();
            lock (state.Gate) state.TemplifiedIngests.Add(body);
            return Results.Json(new { status = "success", message = "queued" });
        });

        app.MapGet("/templified/_received", () =>
        {
            lock (state.Gate) return Results.Json(state.TemplifiedIngests.ToList());
        });
    }

    /// <summary>First and last sheet row (1-based) of an A1 range such as "Sheet1!A2:N5" or "A1:N" (open end = null).</summary>
    static (int First, int? Last) RowsOf(string range)
    {
        var m = Regex.Match(range.Split(":append")[0], @"^(?:.*!)?[A-Z]*(\d*)(?::[A-Z]*(\d*))?$");
        var first = m.Success && int.TryParse(m.Groups[1].Value, out var f) ? f : 1;
        int? last = m.Success && int.TryParse(m.Groups[2].Value, out var l) ? l : m.Groups[2].Success ? null : first;
        return (first, last);
    }

    /// <summary>The API leaves out a row's trailing empty cells.</summary>
    static List<string> Trimmed(List<string> row)
    {
        var count = row.Count;
        while (count > 0 && string.IsNullOrEmpty(row[count - 1])) count--;
        return row.Take(count).ToList();
    }

    static string Cell(JsonElement cell) => cell.ValueKind == JsonValueKind.String ? cell.GetString() ?? "" : cell.ToString();
}

record TeamRename(List<int> RowNumbers, string Team);

record ValueRange(List<List<JsonElement>> values);
