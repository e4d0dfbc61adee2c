/*
 * Reads and writes a 14-column player roster in a Google Sheet through the Sheets v4 values
 * endpoints, after a Google OAuth sign-in whose token is kept in a file store. Only
 * SelectSpreadsheetWithWebPickerAsync may sign the user in interactively. Every data call goes
 * through SendAsync, which refuses to start without a stored token and then reuses that token as a
 * bearer token. Rows map to PlayerItem by column position A to N, and sheet row = RowNumber + 1.
 * Each authorization broadcasts a signed-in message, and sign-out clears the store and broadcasts
 * signed-out.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Exceptions;
using DalveTro.Extensions;
using DalveTro.Helpers;
using DalveTro.Messages;
using DalveTro.Models;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Util.Store;

namespace DalveTro.Clients;

/// <summary>
/// A roster kept in a Google Sheet: Google sign-in (token kept in <see cref="Global.GoogleCredentialDir"/>),
/// the Drive picker page, and the Sheets REST API v4 "values" calls. The sheet has the same 14
/// columns as the CSV roster; row 1 is the header and RowNumber 1 is sheet row 2.
/// </summary>
public partial class GoogleSheetsClient(IHttpClientFactory httpClientFactory, IMessenger messenger)
{
    /// <summary>
    /// Key under which the token is saved to and loaded from the FileDataStore; sign-in and every
    /// later call must use the same key to find it.
    /// </summary>
    private const string UserKey = "user";
    /// <summary>
    /// Minimum width of the header row, because columns A through N make 14.
    /// </summary>
    private const int RequiredColumnCount = 14;
    /// <summary>
    /// Range template that is filled with the same sheet row twice; row 4 gives A4:N4.
    /// </summary>
    private const string Columns = "A{0}:N{1}";
    private static readonly string[] Scopes =
        ["https://www.googleapis.com/auth/spreadsheets", "https://www.googleapis.com/auth/drive.file"];

    /// <summary>
    /// Any file in the credential folder counts as a stored sign-in; the token inside is not
    /// checked for validity or expiry here.
    /// </summary>
    public bool CredentialFileExists() =>
        Directory.Exists(Global.GoogleCredentialDir) && Directory.EnumerateFiles(Global.GoogleCredentialDir).Any();

    /// <summary>Signs in if needed, then lets the user pick a spreadsheet; null when cancelled.</summary>
    public async Task<PickItem?> SelectSpreadsheetWithWebPickerAsync(CancellationToken cancellationToken = default)
    {
        // This receiver may turn the sign-in redirect page into the picker after a fresh sign-in;
        // data calls use a receiver without that option.
        var receiver = new CustomCodeReceiver(messenger, enablePickerRedirect: true);
        var credential = await AuthorizeAsync(receiver, cancellationToken);
        // The picker needs a current access token, and GetAccessTokenForRequestAsync refreshes an
        // expired one from the stored refresh token.
        var token = await credential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken);
        // After a fresh sign-in the redirect page moves on to the picker itself.
        var result = await receiver.LaunchLocalPickerAsync(Global.GoogleApiKey, token, Global.GoogleAppId,
            ct: cancellationToken, openBrowser: !receiver.HandledAuth);
        // Only the first picked item is returned, even when several come back.
        return result.Cancelled ? null : result.Items.FirstOrDefault();
    }

    public async Task SignoutFromGoogle()
    {
        // Clearing the store removes the saved token. If the folder then holds nothing else,
        // CredentialFileExists is false and later Sheets calls fail with Unauthorized until the
        // picker signs in again.
        await new FileDataStore(Global.GoogleCredentialDir, true).ClearAsync();
        messenger.Send(new GoogleAuthStateChangedMessage(false));
    }

    public async Task<List<PlayerItem>> GetPlayersAsync(string spreadsheetId, CancellationToken cancellationToken = default)
    {
        // The open-ended range A1:N reads from the header down to the last filled row, limited to
        // columns A to N.
        var reply = await SendAsync(HttpMethod.Get, ValuesPath(spreadsheetId, "A1:N"), null, cancellationToken);
        var rows = ReadValues(reply);
        // An empty sheet has no values property, so ReadValues returns zero rows and the roster is
        // refused here.
        if (rows.Count == 0)
            throw new GfSheetFormatException("The selected sheet is empty or does not contain a header row.");
        ValidateColumnCount(rows[0].Count, "header row");

        var players = new List<PlayerItem>();
        for (var i = 1; i < rows.Count; i++)
        {
            var cells = rows[i];
            // Blank rows are skipped but i keeps counting, so each RowNumber still points at its
            // own sheet row: list index 3 is sheet row 4 and gets RowNumber 3.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            ValidateColumnCount(cells.Count, $"row {i + 1}");
            // Cells are read by position, so this order must stay in step with ToCells. Barcode
            // loses leading and trailing asterisks, and Photographed is true only for the text yes
            // in any case, ignoring surrounding spaces.
            var player = new PlayerItem
            {
                RowNumber = i,
                Barcode = cells[0].Trim('*'),
                FirstName = cells[1],
                LastName = cells[2],
                JerseyNumber = cells[3],
                AgeGroup = cells[4],
                Team = cells[5],
                MainEventCode = cells[6],
                EventCode = cells[7],
                Location = cells[8],
                Updated = cells[9].ParseUpdatedTimestampOrNull(),
                Photographed = cells[10].Trim().Equals("yes", StringComparison.OrdinalIgnoreCase),
                PhotoUrl = cells[11],
                PhotoFileName = cells[12],
                PhotoSequence = cells[13],
            };
            // Rows already marked photographed start as AlreadyPhotographed; every other row
            // starts as NotCompleted.
            player.Status = player.Photographed ? PlayerItemStatus.AlreadyPhotographed : PlayerItemStatus.NotCompleted;
            player.TrimStrings();
            players.Add(player);
        }

        return players;
    }

    public async Task UpdatePlayerAsync(string spreadsheetId, PlayerItem player, CancellationToken cancellationToken = default)
    {
        // RowNumber 0 would address the header row, so it is refused. RowNumber 3 writes range
        // A4:N4, replacing all 14 cells.
        if (player.RowNumber < 1)
            throw new ArgumentOutOfRangeException(nameof(player), "RowNumber must be >= 1 (the header is row 0).");
        var sheetRow = player.RowNumber + 1;
        var range = string.Format(Columns, sheetRow, sheetRow);
        await SendAsync(HttpMethod.Put, ValuesPath(spreadsheetId, range) + "?valueInputOption=RAW",
            new { range, majorDimension = "ROWS", values = new[] { ToCells(player) } }, cancellationToken);
    }

    /// <summary>Writes the Team cell alone, so the row's other cells stay as they stand.</summary>
    public async Task UpdateTeamNameAsync(string spreadsheetId, int rowNumber, string teamName, CancellationToken cancellationToken = default)
    {
        // The row is mapped the same way as in UpdatePlayerAsync, and column F holds Team;
        // rowNumber 3 gives F4.
        var range = $"F{rowNumber + 1}";
        await SendAsync(HttpMethod.Put, ValuesPath(spreadsheetId, range) + "?valueInputOption=RAW",
            new { range, majorDimension = "ROWS", values = new[] { new[] { teamName } } }, cancellationToken);
    }

    /// <summary>Appends a row; returns its RowNumber (taken from the range the API reports).</summary>
    public async Task<int> AddPlayerAsync(string spreadsheetId, PlayerItem player, CancellationToken cancellationToken = default)
    {
        // INSERT_ROWS makes the API insert new rows for the data instead of overwriting empty
        // cells below the table. The API finds the table from A1:N itself.
        var reply = await SendAsync(HttpMethod.Post,
            ValuesPath(spreadsheetId, "A1:N") + ":append?valueInputOption=RAW&insertDataOption=INSERT_ROWS",
            new { majorDimension = "ROWS", values = new[] { ToCells(player) } }, cancellationToken);
        // updates.updatedRange in the reply names where the row landed, for example Sheet1!A5:N5.
        var updatedRange = reply.TryGetProperty("updates", out var updates) && updates.TryGetProperty("updatedRange", out var r)
            ? r.GetString() : null;
        var match = updatedRange is null ? null : FirstRow().Match(updatedRange);
        if (match is not { Success: true })
            throw new ApiHttpException($"The Sheets API reported no appended range ({updatedRange}).");
        // FirstRow captures 5 from Sheet1!A5:N5, so sheet row 5 becomes RowNumber 4, which is also
        // stored on the passed item.
        player.RowNumber = int.Parse(match.Groups[1].Value) - 1;
        return player.RowNumber;
    }

    private async Task<UserCredential> AuthorizeAsync(ICodeReceiver receiver, CancellationToken cancellationToken)
    {
        // The token store, scopes and endpoints come from Global. The subclass below forces
        // offline access with a consent prompt.
        var flow = new OfflineAuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(Global.GoogleOAuthUrl, Global.GoogleTokenUrl)
        {
            ClientSecrets = new ClientSecrets { ClientId = Global.GoogleClientId, ClientSecret = Global.GoogleClientSecret },
            Scopes = Scopes,
            DataStore = new FileDataStore(Global.GoogleCredentialDir, true),
        });
        // This loads the token saved under UserKey when there is one; otherwise it runs the
        // browser sign-in through the receiver and saves the result.
        var credential = await new AuthorizationCodeInstalledApp(flow, receiver).AuthorizeAsync(UserKey, cancellationToken);
        // This is sent after every successful authorization, including the one inside each Sheets
        // call made through SendAsync.
        messenger.Send(new GoogleAuthStateChangedMessage(true));
        return credential;
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        // Only a stored sign-in is used here; without one the user must sign in through the picker.
        if (!CredentialFileExists())
            throw new ApiHttpException("Not signed in to Google.", System.Net.HttpStatusCode.Unauthorized);
        // No picker option here, because a stored token is expected to be loaded rather than a new
        // sign-in run.
        var credential = await AuthorizeAsync(new CustomCodeReceiver(messenger), cancellationToken);
        var token = await credential.GetAccessTokenForRequestAsync(cancellationToken: cancellationToken);

        // The trailing slash keeps any path segment of the base address when the relative v4 path
        // is joined to it.
        using var request = new HttpRequestMessage(method, new Uri(new Uri(Global.GoogleSheetsUrl.TrimEnd('/') + "/"), path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = JsonContent.Create(body);

        using var client = httpClientFactory.CreateClient(nameof(GoogleSheetsClient));
        using var response = await client.SendAsync(request, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new ApiHttpException($"The Sheets API answered {(int)response.StatusCode}.", response.StatusCode, text,
                response.Headers.RetryAfter?.Delta);
        // An empty body yields a default JsonElement, whose ValueKind is Undefined; ReadValues
        // returns no rows for it.
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<JsonElement>(text);
    }

    /// <summary>
    /// Both the id and the range are escaped, so A4:N4 is sent as A4%3AN4.
    /// </summary>
    private static string ValuesPath(string spreadsheetId, string range) =>
        $"v4/spreadsheets/{Uri.EscapeDataString(spreadsheetId)}/values/{Uri.EscapeDataString(range)}";

    /// <summary>The rows of a values reply, each padded to the 14 roster columns.</summary>
    private static List<List<string>> ReadValues(JsonElement reply)
    {
        var rows = new List<List<string>>();
        // A reply that is not an object or has no values property gives an empty list.
        if (reply.ValueKind != JsonValueKind.Object || !reply.TryGetProperty("values", out var values)) return rows;
        foreach (var row in values.EnumerateArray())
        {
            // String cells are taken as they are; any other JSON kind becomes its raw JSON text.
            var cells = row.EnumerateArray()
                .Select(c => c.ValueKind == JsonValueKind.String ? c.GetString() ?? "" : c.ToString()).ToList();
            rows.Add(cells);
        }

        // The API leaves out trailing empty cells; a data row shorter than the header is padded.
        var width = rows.Count > 0 ? rows[0].Count : 0;
        // Rows are padded only up to the header's width, so with a 14-column header every data row
        // reaches 14 cells; the header is left as returned.
        foreach (var cells in rows.Skip(1))
            while (cells.Count < width) cells.Add(string.Empty);
        return rows;
    }

    /// <summary>
    /// Cells are listed in column order A to N, matching the indexes in GetPlayersAsync. Nulls
    /// become empty cells, Updated is written in invariant ISO form with its offset, and
    /// Photographed becomes Yes or No.
    /// </summary>
    private static string[] ToCells(PlayerItem p) =>
    [
        p.Barcode ?? "", p.FirstName ?? "", p.LastName ?? "", p.JerseyNumber ?? "", p.AgeGroup ?? "", p.Team ?? "",
        p.MainEventCode ?? "", p.EventCode ?? "", p.Location ?? "",
        p.Updated?.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture) ?? "", p.Photographed ? "Yes" : "No",
        p.PhotoUrl ?? "", p.PhotoFileName ?? "", p.PhotoSequence ?? "",
    ];

    private static void ValidateColumnCount(int columnCount, string rowLabel)
    {
        // A row with more than 14 columns passes; only shorter rows are refused.
        if (columnCount >= RequiredColumnCount) return;
        throw new GfSheetFormatException(
            $"The selected sheet's {rowLabel} has {columnCount} columns but requires at least {RequiredColumnCount}. " +
            "Please use a sheet with all 14 required columns, then reload the roster.");
    }

    /// <summary>
    /// Captures the row digits of a cell reference that is followed by a colon or by the end of the
    /// text.
    /// </summary>
    [GeneratedRegex(@"[A-Z]+(\d+)(?::|$)")]
    private static partial Regex FirstRow();

    /// <summary>Asks for a refresh token, as Google's own flow does for installed apps.</summary>
    private sealed class OfflineAuthorizationCodeFlow(AuthorizationCodeFlow.Initializer initializer) : AuthorizationCodeFlow(initializer)
    {
        /// <summary>
        /// Offline access asks for a refresh token, and the consent prompt makes the server issue
        /// one on each sign-in, so a token restored later can still be refreshed.
        /// </summary>
        public override AuthorizationCodeRequestUrl CreateAuthorizationCodeRequest(string redirectUri) =>
            new GoogleAuthorizationCodeRequestUrl(new Uri(AuthorizationServerUrl))
            {
                ClientId = ClientSecrets.ClientId,
                Scope = string.Join(" ", Scopes),
                RedirectUri = redirectUri,
                AccessType = "offline",
                Prompt = "consent",
            };
    }
}
