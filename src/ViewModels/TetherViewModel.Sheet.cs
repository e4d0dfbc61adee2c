/*
 * Loads player rosters from a Google sheet or a local CSV file into the view model, checks their
 * event codes, and drives the age-group, team and search filters that fill the visible player
 * grid. Each loader clears the current state, loads through LoadPlayersWithValidationReloadAsync,
 * sorts the result by last name into playersListUnfiltered, fills either the flat grid or the
 * age-group list, and broadcasts a snapshot. playersListUnfiltered is the master list, and
 * PlayerItemsCollection, AgeGroupCollection and TeamCollection are built from it.
 * supressFilterDataGrid lets a refresh restore several filters before a single FilterDataGrid
 * pass. Saves and new players go through _playerPersistanceService, and saves can be queued on
 * _uploadJobProcessor.
 */
using System.Collections.ObjectModel;
using System.Net;
using System.Net.Http;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Exceptions;
using DalveTro.Extensions;
using DalveTro.Helpers;
using DalveTro.Models;
using Microsoft.Extensions.Logging;

namespace DalveTro.ViewModels;

public partial class TetherViewModel
{
    /// <summary>
    /// Result of roster validation: Continue keeps the loaded players, Stop makes the loader return
    /// null, and Reload makes LoadPlayersWithValidationReloadAsync call its load delegate again.
    /// </summary>
    private enum PlayerEventValidationResult
    {
        Continue,
        Stop,
        Reload
    }

    /// <summary>
    /// Writes directly when the source is a local CSV or the view model is online; otherwise it
    /// queues a job holding a clone of the player. On a persistence error of a retryable kind
    /// outside CSV mode, it queues the job, warns the user and sets IsOnlineMode false, so later
    /// non-CSV saves skip the direct write and queue. Any other persistence error is logged and
    /// rethrown.
    /// </summary>
    async Task SavePlayerAsync(PlayerItem player)
    {
        if (player == null) throw new ArgumentNullException(nameof(player));

        // One snapshot serves both the direct save and the queued job, so both use the same data
        // source mode.
        var persistenceContext = _playerPersistanceService.CreateContextSnapshot();
        var savePlayerJob = new TetherPhotoUploadJob
        {
            JobType = JobType.SavePlayerData,
            Player = player.Clone(),
            EventName = CurrentSourceName,
            PersistanceContext = persistenceContext
        };

        try
        {
            if (persistenceContext.DataSourceMode == DataSourceMode.LocalCsv || IsOnlineMode)
            {
                //Update directly
                await _playerPersistanceService.SavePlayerAsync(player, TimeSpan.FromSeconds(5), persistenceContext);
                return;
            }

            _uploadJobProcessor.AddJobToQueue(savePlayerJob);
        }
        catch (PlayerPersistenceException savePlayerException)
        {
            _logger.LogError(savePlayerException, "Error saving player: {@savePlayerJob}", savePlayerJob);
            // CSV failures are never queued: they fall through to the rethrow, as do non-retryable
            // kinds.
            if (IsBackgroundRetrySuitable(savePlayerException.Classification.Kind) && persistenceContext.DataSourceMode != DataSourceMode.LocalCsv)
            {
                _uploadJobProcessor.AddJobToQueue(savePlayerJob);
                await _messageBoxService.ShowError("Offline Mode", "Unable to save player. You can continue photography, Player data will be saved later. Check internet and try again");
                IsOnlineMode = false;
                return;
            }
            throw;
        }
    }

    /// <summary>
    /// Example: ErrorKind.Timeout gives true and the save is queued; a kind outside these four
    /// gives false and the error propagates.
    /// </summary>
    static bool IsBackgroundRetrySuitable(ErrorKind kind) => kind is ErrorKind.NetworkConnection or ErrorKind.Timeout or ErrorKind.ServiceUnavailable or ErrorKind.RateLimit;

    /// <summary>
    /// Clears SelectedTeam and the team list, then rebuilds the list for the selected age group.
    /// Age groups are compared exactly, and team names are trimmed and deduplicated
    /// case-sensitively, so "Hawks " and "Hawks" become one entry while "hawks" stays separate. A
    /// null master list or a blank age group leaves the list empty.
    /// </summary>
    void UpdateTeamCollectionBasedOnAgeGroup()
    {
        SelectedTeam = null;
        TeamCollection.Clear();
        if (playersListUnfiltered == null || string.IsNullOrWhiteSpace(SelectedAgeGroup))
        {
            return;
        }

        var teams = playersListUnfiltered.Where(p => p.AgeGroup == SelectedAgeGroup && !string.IsNullOrWhiteSpace(p.Team)).Select(p => p.Team.Trim()).Distinct().OrderBy(t => t).ToList();
        foreach (var team in teams)
        {
            TeamCollection.Add(team);
        }
    }

    /// <summary>
    /// Refilters the grid and, when ShouldAddSlateOnTeamChange allows it, inserts a slate entry at
    /// the top and selects the first player. A failure while adding the slate shows an error and
    /// returns. Other errors are only logged, and the finally block always clears IsBusy.
    /// </summary>
    async Task HanndleSelectedTeamChange()
    {
        try
        {
            FilterDataGrid();

            if (ShouldAddSlateOnTeamChange())
            {
                CurrentPhotoLookIndex = 0;
                try
                {
                    IsBusy = true;
                    // ShouldAddSlateOnTeamChange has already checked that the grid is not empty,
                    // so a first player exists here to supply the event codes and location for the
                    // slate.
                    var fistPlayer = PlayerItemsCollection.FirstOrDefault();
                    var slatePlayerItem = new PlayerItem { Barcode = null, LastName = "_SLATE", FirstName = "SLATE", JerseyNumber = "S", AgeGroup = SelectedAgeGroup ?? string.Empty, Team = SelectedTeam ?? string.Empty, MainEventCode = fistPlayer.MainEventCode ?? string.Empty, EventCode = fistPlayer.EventCode ?? string.Empty, Location = fistPlayer.Location ?? string.Empty };
                    // addtoStart true inserts the slate at index 0 of the grid; the returned
                    // player is not used.
                    var p = await AddNewPlayer(slatePlayerItem, true);
                    await SelectFirstPlayerAsync();
                }
                catch (Exception ex)
                {
                    IsBusy = false;
                    await _messageBoxService.ShowError("Error", "Error adding slate entry. Try adding entry manually later.");
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling selected team change");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// True only when a slate is required, the grid has players, none of them is a slate and no
    /// non-slate player is photographed. Example: 12 players, none photographed, no slate gives
    /// true; one photographed player gives false.
    /// </summary>
    bool ShouldAddSlateOnTeamChange()
    {
        if (!IsSlateRequiredAsFirstPhoto || PlayerItemsCollection == null || !PlayerItemsCollection.Any())
        {
            return false;
        }

        var hasSlate = PlayerItemsCollection.Any(IsSlate);
        var photographedCount = PlayerItemsCollection.Count(p => p.Photographed && !IsSlate(p));
        var hasNoPhotographedPlayers = photographedCount == 0;

        return hasSlate == false && hasNoPhotographedPlayers == true;
    }

    /// <summary>
    /// Rebuilds the grid from the master list as a new collection sorted by last name, and clears
    /// SelectedPlayer. In flat mode only the search applies. In grouped mode the age group and team
    /// must both be set. The search matches a prefix of the last name or barcode, ignoring case:
    /// "mc" matches "McKay" and "00" matches barcode "0012".
    /// </summary>
    void FilterDataGrid()
    {
        if (supressFilterDataGrid)
        {
            return;
        }

        IsSuccessfullVisible = false; // Hide success message on filter change

        if (playersListUnfiltered == null || playersListUnfiltered.Count == 0)
        {
            SelectedPlayer = null;
            PlayerItemsCollection?.Clear();
            return;
        }

        List<PlayerItem> filteredPlayers;

        if (FlattenPlayerList)
        {
            filteredPlayers = playersListUnfiltered
                .Where(player =>
                    string.IsNullOrWhiteSpace(SearchText) ||
                    player.LastName.StartsWith(SearchText, StringComparison.OrdinalIgnoreCase) || player.Barcode.StartsWith(SearchText, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
        else
        {
            // Grouped mode without both selections shows an empty grid.
            if (string.IsNullOrWhiteSpace(SelectedAgeGroup) || string.IsNullOrWhiteSpace(SelectedTeam))
            {
                SelectedPlayer = null;
                PlayerItemsCollection?.Clear();
                return;
            }

            filteredPlayers = playersListUnfiltered
                .Where(player =>
                    IsInSelectedTeam(player) &&
                    (string.IsNullOrWhiteSpace(SearchText) || player.LastName.StartsWith(SearchText, StringComparison.OrdinalIgnoreCase) || player.Barcode.StartsWith(SearchText, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        SelectedPlayer = null;
        PlayerItemsCollection = new ObservableCollection<PlayerItem>(filteredPlayers.OrderBy(x => x.LastName));
    }

    /// <summary>Whether the player is in the chosen age group and team, compared trimmed and ignoring case.</summary>
    bool IsInSelectedTeam(PlayerItem player) =>
        string.Equals(player.AgeGroup?.Trim(), SelectedAgeGroup?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(player.Team?.Trim(), SelectedTeam?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// PhotoNumber is photographed players times looks per player, with at least one look. Example:
    /// 4 photographed and 3 looks gives 12; with no looks collection the factor is 1, giving 4.
    /// </summary>
    void UpdatePhotoNumberFromPhotographedCount()
    {
        var photoLooksPerPlayer = Math.Max(PhotoLooksCollection?.Count ?? 0, 1);

        if (FlattenPlayerList)
        {
            PhotoNumber = playersListUnfiltered?.Count(x => x.Photographed) * photoLooksPerPlayer ?? 0;
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedAgeGroup) || string.IsNullOrWhiteSpace(SelectedTeam))
        {
            PhotoNumber = 0;
            return;
        }

        // Age group and team are compared exactly here, not trimmed or case-insensitive as in
        // IsInSelectedTeam.
        PhotoNumber = playersListUnfiltered?.Count(player =>
            (string.IsNullOrWhiteSpace(SelectedAgeGroup) || player.AgeGroup == SelectedAgeGroup) &&
            (string.IsNullOrWhiteSpace(SelectedTeam) || player.Team == SelectedTeam) &&
            player.Photographed) * photoLooksPerPlayer ?? 0;
    }

    /// <summary>
    /// A null or empty list returns Continue without any lookup. A blank main event code on any
    /// player stops the load. A blank event code asks the user: Reload returns Reload, Ignore goes
    /// on to the main event lookup.
    /// </summary>
    async Task<PlayerEventValidationResult> ValidatePlayerEventDataAsync(List<PlayerItem> players)
    {
        // Reset last sheet data
        CurrentSheetMainEvent = null;

        if (players == null || players.Count == 0)
        {
            return PlayerEventValidationResult.Continue;
        }

        // Check for missing main event code
        if (players.Any(p => string.IsNullOrWhiteSpace(p.MainEventCode)))
        {
            await _messageBoxService.ShowError("Error", "Main event code is blank in selected sheet. Please fix sheet data.");
            return PlayerEventValidationResult.Stop;
        }

        // Check for missing event code
        if (players.Any(p => string.IsNullOrWhiteSpace(p.EventCode)))
        {
            bool proceed = await _messageBoxService.ShowConfirm("Warning", "Some players in selected roster do not have event numbers. Please update and reload roster", "Ignore", "Reload");
            if (!proceed)
            {
                return PlayerEventValidationResult.Reload;
            }
        }

        // The main event lookup decides the final result: found gives Continue, anything else
        // gives Stop.
        return await LoadCurrentSheetMainEventAsync(players)
            ? PlayerEventValidationResult.Continue
            : PlayerEventValidationResult.Stop;
    }

    /// <summary>
    /// Only the first player's main event code is looked up. The call goes through _retryPipeline.
    /// A 404 HttpRequestException shows a not-found message; any other error is logged with a
    /// generic message. Both of these return false and leave CurrentSheetMainEvent null.
    /// </summary>
    async Task<bool> LoadCurrentSheetMainEventAsync(List<PlayerItem> players)
    {
        var mainEventCode = players.First().MainEventCode;

        try
        {
            var mainEvent = await _retryPipeline.ExecuteAsync(async _ => await _gfApiClient.GetMainEvent(mainEventCode));
            CurrentSheetMainEvent = mainEvent;
            return true;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            await _messageBoxService.ShowError("Error", $"Main event with code '{mainEventCode}' not found. Please verify Main event exists before proceeding.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching main event {MainEventCode}", mainEventCode);
            await _messageBoxService.ShowError("Error", "Could not verify main event due to an unexpected error. Please try again.");
        }

        return false;
    }

    /// <summary>
    /// Each pass calls the delegate again, so choosing Reload rereads the source, and the loop runs
    /// for as long as the user keeps choosing Reload. Stop returns null. Continue returns whatever
    /// was loaded, which may be empty.
    /// </summary>
    async Task<List<PlayerItem>> LoadPlayersWithValidationReloadAsync(Func<Task<List<PlayerItem>>> loadPlayersAsync)
    {
        List<PlayerItem> players;
        PlayerEventValidationResult validationResult;

        do
        {
            players = await loadPlayersAsync();
            validationResult = await ValidatePlayerEventDataAsync(players);
        } while (validationResult == PlayerEventValidationResult.Reload);

        return validationResult == PlayerEventValidationResult.Stop ? null : players;
    }

    /// <summary>
    /// Clears the queue, history, filters and grid before loading, so a blank SelectedSheetId, a
    /// Stop or an error leaves an empty view. A GfSheetFormatException has its own message shown;
    /// any other error shows a generic one.
    /// </summary>
    async Task GetPlayersFromSelectedSheet()
    {
        try
        {
            IsBusy = true;
            ClearNextPlayersQueue();
            ClearPreviousPlayersHistory();
            SetPlayersListUnfiltered(null);
            PhotoNumber = 0;
            SelectedPlayer = null;
            PlayerItemsCollection?.Clear();
            TeamCollection?.Clear();
            AgeGroupCollection?.Clear();
            SelectedAgeGroup = null;
            SelectedTeam = null;
            SearchText = null;

            if (!string.IsNullOrEmpty(SelectedSheetId))
            {
                // Each load attempt runs inside _retryPipeline, and the user-driven reload loop
                // sits outside it.
                var players = await LoadPlayersWithValidationReloadAsync(async () =>
                    await _retryPipeline.ExecuteAsync(async _ => await _playerPersistanceService.LoadPlayersAsync()));

                if (players == null)
                {
                    return;
                }

                SetPlayersListUnfiltered(players.OrderBy(x => x.LastName).ToList());

                // Flat mode fills the grid at once. Grouped mode fills only the age groups, so the
                // grid stays empty until a team is chosen.
                if (FlattenPlayerList)
                {
                    AddAllPlayersToGrid();
                }
                else
                {
                    AddAgeGroup(playersListUnfiltered);
                }

                await BroadcastPlayerDataSnapshotAsync();
            }
        }
        catch (Exception ex)
        {
            IsBusy = false;
            _logger.LogError(ex, "Error getting players data from google sheet : {SelectedSheetId}", SelectedSheetId);

            var msg = "Error loading players from google sheet";
            if (ex is GfSheetFormatException formatException) msg = formatException.Message;

            await _messageBoxService.ShowError("Error", msg);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Reloads the current Google sheet while keeping the user's filters, and only runs in
    /// GoogleSheets mode with a sheet id. supressFilterDataGrid blocks filtering while selections
    /// are restored, then one FilterDataGrid call runs. The finally clears the flag on every exit.
    /// If validation stops, the early return keeps the previous players and grid.
    /// </summary>
    [RelayCommand]
    async Task RefreshGoogleSheetData()
    {
        try
        {
            if (SelectedDataSourceMode != DataSourceMode.GoogleSheets || string.IsNullOrEmpty(SelectedSheetId))
            {
                return;
            }
            IsBusy = true;
            supressFilterDataGrid = true;

            // Capture current filter selections
            string prevAge = SelectedAgeGroup;
            string prevTeam = SelectedTeam;
            bool wasFlattened = FlattenPlayerList;
            string prevSearch = SearchText;

            var players = await LoadPlayersWithValidationReloadAsync(async () =>
                await _retryPipeline.ExecuteAsync(async _ => await _playerPersistanceService.LoadPlayersAsync()));

            if (players == null)
            {
                return;
            }

            SetPlayersListUnfiltered(players.OrderBy(x => x.LastName).ToList());

            // AddAgeGroup also clears TeamCollection. The previous age group is restored by a
            // case-insensitive match on its trimmed value; if it no longer exists,
            // SelectedAgeGroup becomes null.
            if (!wasFlattened)
            {
                AddAgeGroup(playersListUnfiltered);
                if (!string.IsNullOrWhiteSpace(prevAge))
                {
                    var match = AgeGroupCollection.FirstOrDefault(a => string.Equals(a, prevAge.Trim(), StringComparison.OrdinalIgnoreCase));
                    SelectedAgeGroup = match; // restore if possible
                }

                if (!string.IsNullOrWhiteSpace(SelectedAgeGroup))
                {
                    // Team names are trimmed, deduplicated ignoring case, and ordered ignoring
                    // case in the current culture, so "Hawks" and "hawks " give one entry.
                    var teams = playersListUnfiltered.Where(p => !string.IsNullOrWhiteSpace(p.Team) && string.Equals(p.AgeGroup?.Trim(), SelectedAgeGroup.Trim(), StringComparison.OrdinalIgnoreCase)).Select(p => p.Team.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase).ToList();
                    UpdateCollection(TeamCollection, teams);
                    if (!string.IsNullOrWhiteSpace(prevTeam))
                    {
                        var teamMatch = TeamCollection.FirstOrDefault(t => string.Equals(t, prevTeam.Trim(), StringComparison.OrdinalIgnoreCase));
                        // This becomes null when the previous team no longer exists in the
                        // restored age group.
                        SelectedTeam = teamMatch; // restore try
                    }
                }
            }

            // A previous search that was empty is left as it is.
            if (!string.IsNullOrEmpty(prevSearch))
            {
                SearchText = prevSearch; // restore search text
            }

            supressFilterDataGrid = false;
            FilterDataGrid();

            await BroadcastPlayerDataSnapshotAsync();
        }
        catch (Exception ex)
        {
            IsBusy = false;
            _logger.LogError(ex, "Error refreshing players data from google sheet : {SelectedSheetId}", SelectedSheetId);

            var msg = "Error refreshing players from google sheet";
            if (ex is GfSheetFormatException formatException) msg = formatException.Message;

            await _messageBoxService.ShowError("Error", msg);
        }
        finally
        {
            IsBusy = false;
            supressFilterDataGrid = false;
        }
    }

    /// <summary>
    /// Rewrites the target only when the items differ in value or order. Example: target [A,B] with
    /// items [A,B] is untouched; with items [B,A] it is cleared and refilled. An existing IList is
    /// reused so the items are enumerated only once.
    /// </summary>
    void UpdateCollection(ObservableCollection<string> target, IEnumerable<string> items)
    {
        var list = items as IList<string> ?? items.ToList();
        // Quick equality check to avoid unnecessary notifications
        if (target.Count == list.Count && target.SequenceEqual(list))
        {
            return;
        }
        target.Clear();
        foreach (var i in list) target.Add(i);
    }

    /// <summary>
    /// Flat mode: every player, sorted by last name, in a new collection.
    /// </summary>
    void AddAllPlayersToGrid()
    {
        SelectedPlayer = null;
        PlayerItemsCollection = new ObservableCollection<PlayerItem>(playersListUnfiltered.OrderBy(x => x.LastName));
    }

    /// <summary>
    /// Clears the team list too, because teams depend on the age group. Age groups are kept as
    /// written, deduplicated case-sensitively, and ordered with NaturalSort. Null input leaves both
    /// lists empty.
    /// </summary>
    void AddAgeGroup(List<PlayerItem> playersItems)
    {
        TeamCollection?.Clear();
        AgeGroupCollection.Clear();

        if (playersItems == null)
        {
            return;
        }

        var ageGroups = playersItems
            .Where(x => !string.IsNullOrWhiteSpace(x.AgeGroup))
            .Select(x => x.AgeGroup)
            .Distinct()
            .ToList();
        foreach (var ageGroup in ageGroups.NaturalSort())
        {
            AgeGroupCollection.Add(ageGroup);
        }
    }

    /// <summary>
    /// Clears all roster and filter state, including SelectedGoogleSheet. Errors are only logged.
    /// Unlike the loaders, it doesn't touch IsBusy.
    /// </summary>
    public void ResetSheetData()
    {
        try
        {
            ClearNextPlayersQueue();
            ClearPreviousPlayersHistory();
            PhotoNumber = 0;
            SetPlayersListUnfiltered(null);
            SelectedPlayer = null;
            PlayerItemsCollection?.Clear();
            TeamCollection?.Clear();
            AgeGroupCollection?.Clear();
            SelectedAgeGroup = null;
            SelectedTeam = null;
            SelectedGoogleSheet = null;
            SearchText = null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error resetting sheet data");
        }
    }

    /// <summary>
    /// Loads only when LocalCsvFile is set and exists; otherwise all sheet data is reset. The
    /// station is unpaired before clearing. The load doesn't go through _retryPipeline, unlike the
    /// Google sheet paths.
    /// </summary>
    public async Task GetPlayersFromLocalCsvFileAsync()
    {
        try
        {
            if (!string.IsNullOrEmpty(LocalCsvFile) && System.IO.File.Exists(LocalCsvFile))
            {
                IsBusy = true;
                await UnpairStation(); // Unpair station while loading file
                ClearNextPlayersQueue();
                ClearPreviousPlayersHistory();
                PhotoNumber = 0;
                SetPlayersListUnfiltered(null);
                SelectedPlayer = null;
                PlayerItemsCollection?.Clear();
                TeamCollection?.Clear();
                AgeGroupCollection?.Clear();
                SelectedAgeGroup = null;
                SelectedTeam = null;
                SearchText = null;

                var players = await LoadPlayersWithValidationReloadAsync(() =>
                    _playerPersistanceService.LoadPlayersAsync());

                if (players == null)
                {
                    return;
                }

                SetPlayersListUnfiltered(players.OrderBy(x => x.LastName).ToList());

                if (FlattenPlayerList)
                {
                    AddAllPlayersToGrid();
                }
                else
                {
                    AddAgeGroup(playersListUnfiltered);
                }

                await BroadcastPlayerDataSnapshotAsync();
            }
            else
            {
                ResetSheetData();
            }
        }
        catch (Exception ex)
        {
            IsBusy = false;
            _logger.LogError(ex, "Error loading data from local file. {LocalCsvFile}", LocalCsvFile);

            var msg = "Error loading data from local file.";
            if (ex is GfSheetFormatException formatException) msg = formatException.Message;

            await _messageBoxService.ShowError("Error", msg);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    async Task SignOutFromGoogle()
    {
        try
        {
            await SignOutUserFromGoogleAccount();
            await _messageBoxService.ShowSuccess("Google signed out", "You are signed out from Google.");
        }
        catch (Exception)
        {
            await _messageBoxService.ShowError("Error", "Error signing out from Google.");
        }
    }

    /// <summary>
    /// The sheet data is reset and the mode switched to LocalCsv before the client sign-out, so
    /// both happen even if that call throws. IsGoogleSignedIn is then left unchanged.
    /// </summary>
    public async Task SignOutUserFromGoogleAccount()
    {
        ResetSheetData();
        SelectedDataSourceMode = DataSourceMode.LocalCsv;
        SelectedGoogleFolderId = string.Empty;
        if (_googleSheetsClient != null) await _googleSheetsClient.SignoutFromGoogle();
        IsGoogleSignedIn = false;
    }

    [RelayCommand]
    async Task RefreshEvents()
    {
        try
        {
            ResetSheetData();
        }
        catch (Exception)
        {
            await _messageBoxService.ShowError("Error", "Error refreshing available sheets from google drive");
        }
    }

    /// <summary>
    /// Trims, stores and returns the same instance it receives. Outside MainEvent mode, an empty
    /// barcode gets the next number as at least four digits: 7 gives "0007", 12345 stays "12345".
    /// In MainEvent mode the barcode is taken from the returned row number instead, so 42 gives
    /// "0042".
    /// </summary>
    public async Task<PlayerItem> AddNewPlayer(PlayerItem newPlayer, bool addtoStart = false)
    {
        ArgumentNullException.ThrowIfNull(newPlayer);
        var playerAdded = newPlayer;
        playerAdded.TrimStrings();
        if (SelectedDataSourceMode != DataSourceMode.MainEvent && string.IsNullOrEmpty(playerAdded.Barcode))
        {
            var nextBarCode = await GetNextBarCode();
            playerAdded.Barcode = nextBarCode.ToString("D4");
        }

        // CSV writes are direct; the other sources go through _retryPipeline.
        var rowNumber = SelectedDataSourceMode == DataSourceMode.LocalCsv
            ? await _playerPersistanceService.AddNewPlayerAsync(playerAdded)
            : await _retryPipeline.ExecuteAsync(async _ => await _playerPersistanceService.AddNewPlayerAsync(playerAdded));
        // A row number of zero or less returns null before anything is added locally.
        if (rowNumber <= 0)
        {
            //Error
            return null;
        }

        playerAdded.RowNumber = rowNumber;

        // MainEvent mode may have updated row number and derived barcode; reflect it locally
        if (SelectedDataSourceMode == DataSourceMode.MainEvent)
        {
            playerAdded.Barcode = rowNumber.ToString("D4");
        }

        // The player is appended without re-sorting, at the start or the end of the grid.
        playersListUnfiltered?.Add(playerAdded);
        if (addtoStart)
        {
            PlayerItemsCollection?.Insert(0, playerAdded);
        }
        else
        {
            PlayerItemsCollection?.Add(playerAdded);
        }

        var age = playerAdded.AgeGroup;
        // New age groups and teams are added to their lists only if they are not already present
        // by exact, case-sensitive match.
        if (!FlattenPlayerList && !string.IsNullOrEmpty(age) && AgeGroupCollection != null && !AgeGroupCollection.Contains(age))
        {
            AgeGroupCollection.Add(age);
        }

        var team = playerAdded.Team;
        if (IsAgeGroupSelected && !string.IsNullOrEmpty(team) && TeamCollection != null && !TeamCollection.Contains(team))
        {
            TeamCollection.Add(team);
        }
        return playerAdded;
    }
}
