using DalveTro.Enums;
using DalveTro.Models;

namespace DalveTro.Interfaces;

/// <summary>
/// The tether roster, wherever it lives (local CSV, Google Sheet or a GF main event). The page
/// sets the current source; saves may carry a snapshot of an earlier one.
/// </summary>
public interface IPlayerPersistanceService
{
    void SetDataSourceMode(DataSourceMode mode);
    void SetLocalCsvFile(string? filePath);
    void SetSelectedGoogleSheet(PickItem? sheet);
    void SetSelectedMainEvent(MainEvents? mainEvent);
    PlayerPersistanceContext CreateContextSnapshot();

    /// <summary>The current roster's name for the status bar: CSV file name, sheet name or main event.</summary>
    string? CurrentDisplayName { get; }

    Task<List<PlayerItem>> LoadPlayersAsync();
    Task<int> AddNewPlayerAsync(PlayerItem player);
    Task<string> GetLastBarcodeAsync();
    Task<List<MainEvents>> RefreshMainEventsAsync();

    /// <summary>Throws <see cref="Exceptions.PlayerPersistenceException"/> (with the error's classification) on failure.</summary>
    Task SavePlayerAsync(PlayerItem player, TimeSpan timeout, PlayerPersistanceContext? context = null);

    /// <summary>
    /// Sets the look's photo (or removes the look when no URL is given), the file name, sequence
    /// and photographed flag on the player, then saves it.
    /// </summary>
    Task UpdatePhotographedStatusAsync(PlayerItem player, string lookName, string? photoKey, string? signedUrl,
        string? photoFileName, string? photoSequence, bool photographed, TimeSpan timeout, PlayerPersistanceContext? context);

    Task UpdateTeamNameAsync(IEnumerable<PlayerItem> players, string newTeamName, TimeSpan timeout);
}
