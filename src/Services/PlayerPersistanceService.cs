/*
 * Keeps the current roster source, that is the mode plus the selected CSV path, spreadsheet or
 * main event, in one context object guarded by a lock. Each roster read or write goes to the
 * client for that mode. Every operation first takes a copy of the context under the lock, so a
 * selection changed during a call does not switch the source halfway; save methods also accept a
 * copy taken earlier. A missing selection for the active mode throws InvalidOperationException,
 * and a mode with no branch throws NotSupportedException. Save failures are classified and
 * rethrown as PlayerPersistenceException.
 */
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Exceptions;
using DalveTro.Helpers;
using DalveTro.Interfaces;
using DalveTro.Models;
using Microsoft.Extensions.Logging;

namespace DalveTro.Services;

/// <summary>Routes roster reads and writes to the CSV file, the Google Sheet or the GF API by source mode.</summary>
public class PlayerPersistanceService(
    CsvFileClient csvFileClient,
    GoogleSheetsClient googleSheetsClient,
    GFApiClient gfApiClient,
    ILogger<PlayerPersistanceService> logger) : IPlayerPersistanceService
{
    /// <summary>
    /// Guards _current. The setters change its fields in place rather than replacing the object, so
    /// readers must copy under this lock, as CreateContextSnapshot does.
    /// </summary>
    private readonly object _gate = new();
    private PlayerPersistanceContext _current = new();

    public void SetDataSourceMode(DataSourceMode mode) { lock (_gate) _current.DataSourceMode = mode; }

    public void SetLocalCsvFile(string? filePath) { lock (_gate) _current.LocalCsvFile = filePath; }

    /// <summary>
    /// A null sheet clears both the id and the name together.
    /// </summary>
    public void SetSelectedGoogleSheet(PickItem? sheet)
    {
        lock (_gate)
        {
            _current.SpreadsheetId = sheet?.Id;
            _current.SpreadsheetName = sheet?.Name;
        }
    }

    public void SetSelectedMainEvent(MainEvents? mainEvent)
    {
        lock (_gate)
        {
            _current.MainEventId = mainEvent?.MainEventID;
            _current.MainEventCode = mainEvent?.MainEventCode;
            // The display name wins over the plain name; a null main event clears all three
            // fields.
            _current.MainEventName = mainEvent is null ? null : mainEvent.MainEventDisplayName ?? mainEvent.MainEventName;
        }
    }

    /// <summary>
    /// Names the selection of the active mode only. In LocalCsv mode with /data/roster.csv it
    /// returns "roster.csv", even if a sheet is also selected.
    /// </summary>
    public string? CurrentDisplayName
    {
        get
        {
            lock (_gate)
            {
                return _current.DataSourceMode switch
                {
                    DataSourceMode.LocalCsv => string.IsNullOrWhiteSpace(_current.LocalCsvFile) ? null : Path.GetFileName(_current.LocalCsvFile),
                    DataSourceMode.GoogleSheets => _current.SpreadsheetName,
                    DataSourceMode.MainEvent => _current.MainEventName,
                    _ => null,
                };
            }
        }
    }

    /// <summary>
    /// A field-by-field copy, so a caller can hold it after the selection changes and pass it back
    /// as the context argument of the save methods.
    /// </summary>
    public PlayerPersistanceContext CreateContextSnapshot()
    {
        lock (_gate)
        {
            return new PlayerPersistanceContext
            {
                DataSourceMode = _current.DataSourceMode, LocalCsvFile = _current.LocalCsvFile,
                SpreadsheetId = _current.SpreadsheetId, SpreadsheetName = _current.SpreadsheetName,
                MainEventId = _current.MainEventId, MainEventCode = _current.MainEventCode, MainEventName = _current.MainEventName,
            };
        }
    }

    public Task<List<PlayerItem>> LoadPlayersAsync()
    {
        var ctx = CreateContextSnapshot();
        // The client's task is returned unawaited, so a missing selection throws synchronously
        // from this method rather than faulting the task.
        return ctx.DataSourceMode switch
        {
            DataSourceMode.LocalCsv => csvFileClient.GetAllPlayersDataAsync(Required(ctx.LocalCsvFile, "CSV file")),
            DataSourceMode.GoogleSheets => googleSheetsClient.GetPlayersAsync(Required(ctx.SpreadsheetId, "Google sheet")),
            DataSourceMode.MainEvent => gfApiClient.GetMainEventPlayers(Required(ctx.MainEventId, "main event")),
            _ => throw Unsupported(ctx.DataSourceMode),
        };
    }

    public Task<int> AddNewPlayerAsync(PlayerItem player)
    {
        var ctx = CreateContextSnapshot();
        return ctx.DataSourceMode switch
        {
            DataSourceMode.LocalCsv => csvFileClient.AddNewPlayerAsync(Required(ctx.LocalCsvFile, "CSV file"), player),
            DataSourceMode.GoogleSheets => googleSheetsClient.AddPlayerAsync(Required(ctx.SpreadsheetId, "Google sheet"), player),
            DataSourceMode.MainEvent => gfApiClient.AddMainEventPlayer(Required(ctx.MainEventId, "main event"), player),
            _ => throw Unsupported(ctx.DataSourceMode),
        };
    }

    /// <summary>
    /// Only the CSV client has its own last-barcode query. The other sources load the whole roster
    /// and take the barcode of the highest RowNumber, or "" when the roster is empty or that row
    /// has no barcode.
    /// </summary>
    public async Task<string> GetLastBarcodeAsync()
    {
        var ctx = CreateContextSnapshot();
        if (ctx.DataSourceMode == DataSourceMode.LocalCsv)
            return await csvFileClient.GetLastBarcodeAsync(Required(ctx.LocalCsvFile, "CSV file"));
        var players = await LoadPlayersAsync();
        return players.OrderBy(p => p.RowNumber).LastOrDefault()?.Barcode ?? string.Empty;
    }

    public Task<List<MainEvents>> RefreshMainEventsAsync() => gfApiClient.GetMainEvents();

    public async Task SavePlayerAsync(PlayerItem player, TimeSpan timeout, PlayerPersistanceContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(player);
        var ctx = context ?? CreateContextSnapshot();
        try
        {
            // The token reaches only the Google Sheets call; the other clients are bounded by
            // WaitAsync alone.
            using var cts = new CancellationTokenSource(timeout);
            var save = ctx.DataSourceMode switch
            {
                DataSourceMode.LocalCsv => csvFileClient.UpdatePlayerAsync(Required(ctx.LocalCsvFile, "CSV file"), player),
                DataSourceMode.GoogleSheets => googleSheetsClient.UpdatePlayerAsync(Required(ctx.SpreadsheetId, "Google sheet"), player, cts.Token),
                DataSourceMode.MainEvent => gfApiClient.UpdateMainEventPlayer(Required(ctx.MainEventId, "main event"), player),
                _ => throw Unsupported(ctx.DataSourceMode),
            };
            // WaitAsync throws TimeoutException once the timeout passes. That exception, a client
            // error, a missing selection and an unsupported mode all reach the catch below.
            await save.WaitAsync(timeout);
        }
        catch (Exception ex)
        {
            var classification = ErrorClassifier.Classify(ex);
            logger.LogWarning(ex, "Saving player row {RowNumber} to {Mode} failed ({Kind})", player.RowNumber, ctx.DataSourceMode, classification.Kind);
            // Callers see one exception type for every save failure, with the classification
            // attached.
            throw new PlayerPersistenceException($"Unable to save player: {ex.Message}", classification, ex);
        }
    }

    public async Task UpdatePhotographedStatusAsync(PlayerItem player, string lookName, string? photoKey, string? signedUrl,
        string? photoFileName, string? photoSequence, bool photographed, TimeSpan timeout, PlayerPersistanceContext? context)
    {
        ArgumentNullException.ThrowIfNull(player);
        var ctx = context ?? CreateContextSnapshot();
        // The stored row may have gained other looks since this player copy was taken: start from it.
        var stored = await ReadStoredPlayerAsync(ctx, player.RowNumber).WaitAsync(timeout);
        // If no stored row is found, the copy's own PhotoUrl is kept.
        if (stored is not null) player.PhotoUrl = stored.PhotoUrl;

        // The signed URL is stored in preference to the bare key. When both are blank, the look's
        // photo is removed instead.
        var url = string.IsNullOrWhiteSpace(signedUrl) ? photoKey : signedUrl;
        if (string.IsNullOrWhiteSpace(url))
            player.RemoveLookPhoto(lookName);
        else
            player.UpsertLookPhoto(lookName, url);
        // A null file name or sequence is stored as an empty string.
        player.PhotoFileName = photoFileName ?? string.Empty;
        player.PhotoSequence = photoSequence ?? string.Empty;
        player.Photographed = photographed;
        player.Updated = DateTimeOffset.Now;
        // The same context is used, so the write goes to the source the stored row was read from.
        await SavePlayerAsync(player, timeout, ctx);
    }

    private async Task<PlayerItem?> ReadStoredPlayerAsync(PlayerPersistanceContext ctx, int rowNumber)
    {
        // Row numbers below 1 are not looked up.
        if (rowNumber < 1) return null;
        return ctx.DataSourceMode switch
        {
            DataSourceMode.LocalCsv => await csvFileClient.GetPlayerItemByRowNumberAsync(Required(ctx.LocalCsvFile, "CSV file"), rowNumber),
            DataSourceMode.GoogleSheets => (await googleSheetsClient.GetPlayersAsync(Required(ctx.SpreadsheetId, "Google sheet")))
                .FirstOrDefault(p => p.RowNumber == rowNumber),
            DataSourceMode.MainEvent => (await gfApiClient.GetMainEventPlayers(Required(ctx.MainEventId, "main event")))
                .FirstOrDefault(p => p.RowNumber == rowNumber),
            _ => null,
        };
    }

    public async Task UpdateTeamNameAsync(IEnumerable<PlayerItem> players, string newTeamName, TimeSpan timeout)
    {
        var list = players.ToList();
        var ctx = CreateContextSnapshot();
        switch (ctx.DataSourceMode)
        {
            case DataSourceMode.LocalCsv:
                // The CSV and main-event clients take all row numbers in one call bounded by
                // WaitAsync.
                await csvFileClient.UpdateTeamNameAsync(Required(ctx.LocalCsvFile, "CSV file"), list.Select(p => p.RowNumber), newTeamName).WaitAsync(timeout);
                break;
            case DataSourceMode.MainEvent:
                await gfApiClient.UpdateMainEventTeamName(Required(ctx.MainEventId, "main event"), list.Select(p => p.RowNumber), newTeamName).WaitAsync(timeout);
                break;
            case DataSourceMode.GoogleSheets:
                // Google Sheets is updated row by row under one token, so the timeout covers the
                // whole loop, not each row.
                using (var cts = new CancellationTokenSource(timeout))
                {
                    foreach (var player in list)
                        await googleSheetsClient.UpdateTeamNameAsync(Required(ctx.SpreadsheetId, "Google sheet"), player.RowNumber, newTeamName, cts.Token);
                }
                break;
            default:
                throw Unsupported(ctx.DataSourceMode);
        }
    }

    /// <summary>
    /// Blank or whitespace values count as not selected, e.g. "No CSV file is selected."
    /// </summary>
    private static string Required(string? value, string what) =>
        string.IsNullOrWhiteSpace(value) ? throw new InvalidOperationException($"No {what} is selected.") : value;

    private static NotSupportedException Unsupported(DataSourceMode mode) => new($"The roster source {mode} is not supported.");
}
