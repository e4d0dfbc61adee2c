/*
 * Holds the tether view model's commands and helpers: editing the photo look list and stepping
 * through it, renaming a team, picking a Google Sheet, adding players and coaches through modal
 * dialogs, stepping back through earlier players or on to queued ones, and loading players and
 * main events. Most commands read or change the shared selection state (SelectedAgeGroup,
 * SelectedTeam, SelectedPlayer) and the visible PlayerItemsCollection, which is filled from
 * playersListUnfiltered. Code that changes SelectedTeam on its own sets
 * isTeamChangeHandlerSuspended first and clears it in a finally block. Both player-selection paths
 * take _selectionLock, so a step back and a jump to a queued player cannot interleave.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Clients;
using DalveTro.Enums;
using DalveTro.Messages;
using DalveTro.Models;
using DalveTro.Services;
using Microsoft.Extensions.Logging;
using DalveTro.Exceptions;
using PDFtoImage;
using Polly;
using SkiaSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Vanara.PInvoke;
using static Vanara.PInvoke.User32;
using Window = Avalonia.Controls.Window;

namespace DalveTro.ViewModels
{
    public partial class TetherViewModel : ViewModelBase
    {
        /// <summary>
        /// Offline mode reads the last barcode directly, and other modes read it through the retry
        /// pipeline. A numeric value comes back incremented, so "10457" gives 10458. A null, empty
        /// or non-numeric value falls back to 10000.
        /// </summary>
        public async Task<int> GetNextBarCode()
        {
            string val;
            if (SelectedDataSourceMode == DataSourceMode.Offline)
            {
                val = await _playerPersistanceService.GetLastBarcodeAsync();
            }
            else
            {
                val = await _retryPipeline.ExecuteAsync<string>(async token =>
                {
                    return await _playerPersistanceService.GetLastBarcodeAsync();
                });
            }
            if (int.TryParse(val, out var number))
                return number + 1;
            return 10000;
        }

        #region Commands
        [RelayCommand]
        private void AddPhotoLook()
        {
            // Caps the list at eight looks. The new Id is the count plus one at the time it is
            // added, so the fourth look gets Id 4.
            if (PhotoLooksCollection.Count >= 8)
                return; // Maximum 8 look
            PhotoLook look = new()
            {
                Id = PhotoLooksCollection.Count + 1,
                PhotoLookName = string.Empty,
                Sorted = false,
                Upload = false,
                Flat = false
            };
            PhotoLooksCollection.Add(look);
        }

        /// <summary>
        /// Command guard that keeps the last remaining look from being deleted.
        /// </summary>
        public bool CanDeletePhotoLook => PhotoLooksCollection.Count > 1; // Ensure at least one look remains

        [RelayCommand(CanExecute = nameof(CanDeletePhotoLook))]
        private void DeletePhotoLook(PhotoLook photoLook)
        {
            // Repeats the guard because the method can run without going through CanExecute, and a
            // null parameter is ignored.
            if (photoLook is null || PhotoLooksCollection.Count <= 1)
                return; // Ensure at least one look remains
            PhotoLooksCollection.Remove(photoLook);
        }

        /// <summary>
        /// Valid indexes run from 0 to Count - 1. With three looks, stepping back is allowed from
        /// index 1 or 2.
        /// </summary>
        public bool CanMovePreviousPhotoLook => PhotoLooksCollection != null &&
          CurrentPhotoLookIndex > 0;

        [RelayCommand(CanExecute = nameof(CanMovePreviousPhotoLook))]
        private void MovePreviousPhotoLook()
        {
            if (PhotoLooksCollection != null && CurrentPhotoLookIndex > 0)
            {
                CurrentPhotoLookIndex--;
            }
        }

        /// <summary>
        /// With three looks, stepping forward is allowed only from index 0 or 1.
        /// </summary>
        public bool CanMoveNextPhotoLook => PhotoLooksCollection != null &&
            CurrentPhotoLookIndex < PhotoLooksCollection.Count - 1;

        [RelayCommand(CanExecute = nameof(CanMoveNextPhotoLook))]
        private void MoveNextPhotoLook()
        {
            if (PhotoLooksCollection != null && CurrentPhotoLookIndex < PhotoLooksCollection.Count - 1)
            {
                CurrentPhotoLookIndex++;
            }
        }

        [RelayCommand(CanExecute = nameof(IsTeamSelected))]
        private async Task EditTeamName()
        {
            string oldTeamName = SelectedTeam;
            // A null result means the dialog was cancelled. The name is trimmed before it is
            // compared, so "U12 " against "U12" counts as unchanged and nothing is saved.
            EditTeamNameViewModel vm = await _messageBoxService.ShowModal(new EditTeamNameViewModel(SelectedTeam));
            if (vm is not null && !string.IsNullOrEmpty(vm.TeamName))
            {
                var newTeamName = vm.TeamName.Trim();
                if (newTeamName != oldTeamName)
                {
                    EditableTeamName = newTeamName;
                    IsEditingTeamName = true;
                    await SaveTeamName(newTeamName);
                }
            }
        }

        /// <summary>
        /// Persists the new name first and only then rewrites the Team of each local player. If the
        /// remote update throws, the local data keeps the old name and only an error box appears.
        /// </summary>
        private async Task SaveTeamName(string newTeamName)
        {
            List<PlayerItem> teamPlayers;
            try
            {
                if (!string.IsNullOrEmpty(newTeamName) && !string.IsNullOrEmpty(SelectedTeam))
                {
                    // Runs while SelectedTeam still holds the old name, so the filter gathers the
                    // team being renamed. A null unfiltered list yields an empty list and no
                    // update.
                    teamPlayers = playersListUnfiltered?.Where(IsInSelectedTeam).ToList() ?? new List<PlayerItem>();
                    if (teamPlayers.Any())
                    {
                        await _retryPipeline.ExecuteAsync(async token =>
                        {
                            await _playerPersistanceService.UpdateTeamNameAsync(teamPlayers, newTeamName, TimeSpan.FromSeconds(40));
                        });

                        foreach (var p in teamPlayers)
                            p.Team = newTeamName;

                        // The suspend flag covers the rebuild of the team collection and the
                        // reassignment of SelectedTeam. The finally block clears it even when the
                        // update fails.
                        isTeamChangeHandlerSuspended = true;
                        UpdateTeamCollectionBasedOnAgeGroup();
                        SelectedTeam = newTeamName; // Update the selected team in the UI

                        // Only update EditTeam if a player is currently selected
                        if (SelectedPlayer != null)
                        {
                            EditTeam = SelectedTeam;
                        }
                    }
                    // This is reached only when both names are non-empty, so other exits leave
                    // IsEditingTeamName as it was.
                    IsEditingTeamName = false;
                }
            }
            catch (Exception ex)
            {
                _ = ex;
                await _messageBoxService.ShowError("Error", "Error updating teams name.");
            }
            finally
            {
                isTeamChangeHandlerSuspended = false;
            }
        }

        [RelayCommand]
        public async Task OpenDrivePicker()
        {
            try
            {
                // Null means the picker closed without a choice.
                var pickedSheet = await _googleSheetsClient.SelectSpreadsheetWithWebPickerAsync();
                if (pickedSheet is null)
                    return;

                await OnUiAsync(() =>
                {
                    // Removing an existing entry first means a sheet picked again is moved rather
                    // than listed twice.
                    var existing = GoogleSheetsCollection.FirstOrDefault(item => item.Id == pickedSheet.Id);
                    if (existing is not null)
                        GoogleSheetsCollection.Remove(existing);

                    // Inserts before the "Select another sheet..." placeholder so the placeholder
                    // stays last. For example, with [A, B, placeholder], picking A removes it and
                    // reinserts it at index 1, giving [B, A, placeholder]. Without a placeholder,
                    // the sheet and then a new placeholder are appended.
                    var insertIndex = GoogleSheetsCollection.ToList().FindIndex(item => item.Id == DummySheetID);
                    if (insertIndex >= 0)
                        GoogleSheetsCollection.Insert(insertIndex, pickedSheet);
                    else
                    {
                        GoogleSheetsCollection.Add(pickedSheet);
                        GoogleSheetsCollection.Add(new PickItem { Id = DummySheetID, Name = "Select another sheet..." });
                    }

                    SelectedGoogleSheet = pickedSheet;
                });
            }
            catch (Exception ex)
            {
                _ = ex;

                await _messageBoxService.ShowError("Error", "Error opening Google drive picker");
            }
        }

        [RelayCommand]
        public async Task AddNewPlayer()
        {
            // A new player is always created inside the current age group and team, so both must
            // be set.
            if (string.IsNullOrEmpty(SelectedAgeGroup) || string.IsNullOrEmpty(SelectedTeam))
            {
                await _messageBoxService.ShowError("Error", "Please select both Age group and Team before adding new player.");
                return;
            }

            // The first visible player supplies the event codes and location. If the grid is
            // empty, they start as empty strings.
            var curPatternPlayerData = PlayerItemsCollection.FirstOrDefault();

            AddNewPlayerViewModel vm =
                new(null, null, null, null, null, null, null, null, null, false)
                {
                    IsBarcodeEditable = SelectedDataSourceMode != DataSourceMode.MainEvent,
                    AgeGroup = SelectedAgeGroup,
                    Team = SelectedTeam,
                    MainEventCode = curPatternPlayerData?.MainEventCode ?? string.Empty,
                    EventCode = curPatternPlayerData?.EventCode ?? string.Empty,
                    Location = curPatternPlayerData?.Location ?? string.Empty
                };

            // A null result means the dialog was cancelled and nothing is saved.
            AddNewPlayerViewModel addNewPlayerViewModel = await _messageBoxService.ShowModal(vm);

            if (addNewPlayerViewModel is null)
                return;

            PlayerItem? addedPlayer = new()
            {
                Barcode = addNewPlayerViewModel.Barcode,
                FirstName = addNewPlayerViewModel.FirstName,
                LastName = addNewPlayerViewModel.LastName,
                JerseyNumber = addNewPlayerViewModel.Jersey,
                AgeGroup = addNewPlayerViewModel.AgeGroup,
                Team = addNewPlayerViewModel.Team,
                MainEventCode = addNewPlayerViewModel.MainEventCode,
                EventCode = addNewPlayerViewModel.EventCode,
                Location = addNewPlayerViewModel.Location,
            };

            // The selection changes only when the save overload returns a player.
            var savedPlayer = await AddNewPlayer(addedPlayer, false);
            if (savedPlayer is not null)
            {
                SelectedPlayer = savedPlayer; // מעדכן את ה-ComboBox
            }
        }

        [RelayCommand]
        public async Task AddNewCoach()
        {
            if (string.IsNullOrEmpty(SelectedAgeGroup) || string.IsNullOrEmpty(SelectedTeam))
            {
                await _messageBoxService.ShowError("Error", "Please select both Age group and Team before adding new player.");
                return;
            }

            // In MainEvent mode the barcode stays empty and cannot be edited, and in other modes
            // it is pre-filled from GetNextBarCode.
            bool isMainEventMode = SelectedDataSourceMode == DataSourceMode.MainEvent;
            string? nextBarcode = string.Empty;

            if (!isMainEventMode)
                nextBarcode = (await GetNextBarCode()).ToString("D4");

            var curPatternPlayerData = PlayerItemsCollection.FirstOrDefault();

            AddNewPlayerViewModel vm =
                new(null, null, null, null, null, null, null, null, null, true)
                {
                    IsBarcodeEditable = SelectedDataSourceMode != DataSourceMode.MainEvent,
                    Barcode = nextBarcode,
                    FirstName = "Coach",
                    LastName = string.IsNullOrEmpty(nextBarcode) ? "Coach" : $"{nextBarcode}_Coach",
                    Jersey = "C",
                    AgeGroup = SelectedAgeGroup,
                    Team = SelectedTeam,
                    MainEventCode = curPatternPlayerData?.MainEventCode ?? string.Empty,
                    EventCode = curPatternPlayerData?.EventCode ?? string.Empty,
                    Location = curPatternPlayerData?.Location ?? string.Empty
                };

            AddNewPlayerViewModel addNewPlayerViewModel = await _messageBoxService.ShowModal(vm);

            if (addNewPlayerViewModel is null)
                return;

            PlayerItem? addedPlayer = new()
            {
                Barcode = addNewPlayerViewModel.Barcode,
                FirstName = addNewPlayerViewModel.FirstName,
                LastName = addNewPlayerViewModel.LastName,
                JerseyNumber = addNewPlayerViewModel.Jersey,
                AgeGroup = addNewPlayerViewModel.AgeGroup,
                Team = addNewPlayerViewModel.Team,
                MainEventCode = addNewPlayerViewModel.MainEventCode,
                EventCode = addNewPlayerViewModel.EventCode,
                Location = addNewPlayerViewModel.Location,
            };

            var savedPlayer = await AddNewPlayer(addedPlayer, false);
            if (savedPlayer is not null)
            {
                SelectedPlayer = savedPlayer; // מעדכן את ה-ComboBox
            }
        }

        private void OnGoogleAuthStatusMessageReceived(GoogleAuthBrowserStatusMessage message)
        {
            // Passes the browser sign-in status text on as an informational notification.
            _notificationService.Info("Info", message.Message);
        }

        private void OnGoogleAuthStateChangedMessagerReceived(GoogleAuthStateChangedMessage message)
        {
            // The sign-in state is applied through OnUi rather than set directly on the caller's
            // thread.
            OnUi(() =>
            {
                IsGoogleSignedIn = message.IsSignedIn;
            });
        }

        [RelayCommand(CanExecute = nameof(CanSelectPreviousPlayer))]
        private async Task SelectPreviousPlayer()
        {
            // The same lock guards SelectQueuedPlayerByRowNumberAsync, so the two ways of changing
            // selection run one at a time.
            await _selectionLock.WaitAsync();
            try
            {
                var items = PlayerItemsCollection;
                if (items == null || items.Count == 0)
                    return;

                // Pops history entries until one matches a row in the visible collection that
                // isn't already selected. Entries that don't match are dropped: with history
                // ending in 12 and then 7, where row 7 is filtered out, 7 is discarded and 12 is
                // selected.
                while (TryPopPreviousPlayerRowNumber(out var rowNumber))
                {
                    var player = items.FirstOrDefault(x => x.RowNumber == rowNumber);
                    if (player is null)
                        continue;

                    if (ReferenceEquals(SelectedPlayer, player))
                        continue;

                    SelectedPlayer = player;
                    return;
                }
            }
            finally
            {
                _selectionLock.Release();
                // The history may have shrunk, so the command's enabled state is re-evaluated on
                // every exit path.
                SelectPreviousPlayerCommand.NotifyCanExecuteChanged();
            }
        }

        [RelayCommand(CanExecute = nameof(CanSelectNextQueuedPlayer))]
        private async Task SelectNextQueuedPlayer()
        {
            // Does nothing unless a queued player exists beyond the current one.
            if (!TryGetNextQueuedPlayerBeyondCurrent(out var queuedPlayerRowNumber))
                return;

            await SelectQueuedPlayerByRowNumberAsync(queuedPlayerRowNumber);
        }

        /// <summary>
        /// Returns true only when the requested row ends up as SelectedPlayer, including when it
        /// already was.
        /// </summary>
        private async Task<bool> SelectQueuedPlayerByRowNumberAsync(int queuedPlayerRowNumber)
        {
            // Row numbers of zero or less are never looked up.
            if (queuedPlayerRowNumber <= 0)
                return false;

            // חייבים את המקור המלא כדי למצוא את השורה גם אם היא מסוננת כרגע
            var playerFromUnfilter = FindPlayerByRowNumber(queuedPlayerRowNumber);
            if (playerFromUnfilter is null)
            {
                _logger.LogWarning(
                    "SelectQueuedPlayerByRowNumberAsync: row={Row} not found in dataset",
                    queuedPlayerRowNumber);
                return false;
            }

            var targetAge = (playerFromUnfilter.AgeGroup ?? string.Empty).Trim();
            var targetTeam = (playerFromUnfilter.Team ?? string.Empty).Trim();

            // A row without an age group or team can't be reached through the age/team filters, so
            // the method gives up and logs the row.
            if (string.IsNullOrWhiteSpace(targetAge) || string.IsNullOrWhiteSpace(targetTeam))
            {
                _logger.LogWarning(
                    "SelectQueuedPlayerByRowNumberAsync: row={Row} missing age/team",
                    playerFromUnfilter.RowNumber);
                return false;
            }

            var isFlattened = FlattenPlayerList;
            var hadSearch = !string.IsNullOrWhiteSpace(SearchText);

            // A flattened list shows every player, so the age group and team only need switching
            // in the grouped view.
            var needSwitch =
                !isFlattened &&
                (!AreSameText(SelectedAgeGroup, targetAge) || !AreSameText(SelectedTeam, targetTeam));

            // Clearing the search first keeps the later lookup in PlayerItemsCollection from being
            // narrowed by the search text.
            if (hadSearch)
            {
                await OnUiAsync(() => SearchText = null);
            }

            if (!isFlattened && needSwitch)
            {
                // The flag is held while both selections change, and then the team change is
                // handled once explicitly on the UI thread. The finally block clears the flag even
                // if that call throws.
                isTeamChangeHandlerSuspended = true;

                try
                {
                    await OnUiAsync(async () =>
                    {
                        SelectedAgeGroup = targetAge;
                        SelectedTeam = targetTeam;

                        await HanndleSelectedTeamChange();
                    });
                }
                finally
                {
                    isTeamChangeHandlerSuspended = false;
                }

                // After the switch, an unphotographed slate that is selected while a slate must be
                // the first photo stays selected, and the queued player is not chosen.
                if (IsSlateRequiredAsFirstPhoto && SelectedPlayer != null && IsSlate(SelectedPlayer) && !SelectedPlayer.Photographed)
                {
                    return false;
                }
            }

            await _selectionLock.WaitAsync();
            try
            {
                var items = PlayerItemsCollection;
                if (items == null || items.Count == 0)
                    return false;

                // Looks the row up again in the visible collection, because only those instances
                // can be selected there.
                var playerFromCollection = items.FirstOrDefault(x => x.RowNumber == playerFromUnfilter.RowNumber);
                if (playerFromCollection is null)
                {
                    return false;
                }

                if (ReferenceEquals(SelectedPlayer, playerFromCollection))
                    return true;

                SelectedPlayer = playerFromCollection;
                return true;
            }
            finally
            {
                _selectionLock.Release();
            }
        }
        public async Task<bool> PromptForStationDisplayNameAsync(bool forceEdit = false)
        {
            // Skips the dialog when a name already exists, unless forceEdit is set.
            if (!forceEdit && !string.IsNullOrWhiteSpace(StationDisplayName))
                return true;

            var vm = await _messageBoxService.ShowModal(
                new EditStationDisplayNameViewModel(StationDisplayName));

            // Cancelling or entering a blank name returns false and leaves StationDisplayName
            // unchanged.
            if (vm is null)
                return false;

            var trimmed = vm.DisplayName?.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
                return false;

            StationDisplayName = trimmed;
            return true;
        }
        #endregion

        private async Task EnqueuePhotographedUpdateAsync(PlayerItem player)
        {
            try
            {
                // Rows without a positive row number are not sent.
                if (player.RowNumber <= 0)
                    return;

                // Null text fields are sent as empty strings, while ParentPhone is passed as it
                // is. Photographed is always true, and Updated is true whenever player.Updated has
                // a value.
                var request = new PlayerUpdateRequest(
                    RowNumber: player.RowNumber,
                    Barcode: player.Barcode ?? string.Empty,
                    FirstName: player.FirstName ?? string.Empty,
                    LastName: player.LastName ?? string.Empty,
                    JerseyNumber: player.JerseyNumber ?? string.Empty,
                    AgeGroup: player.AgeGroup ?? string.Empty,
                    Team: player.Team ?? string.Empty,
                    MainEventCode: player.MainEventCode ?? string.Empty,
                    EventCode: player.EventCode ?? string.Empty,
                    Updated: player.Updated.HasValue,
                    Photographed: true,
                    ParentPhone: player.ParentPhone,
                    StationId: StationId,
                    MessageType: "update",
                    CustomerStationId: StationId);

                // Failures are logged and not rethrown, so the caller's flow continues whether or
                // not the enqueue succeeded.
                await _zaldeviaSignalRClient.EnqueuePlayerUpdateAsync(request, StationId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to enqueue photographed update for row {RowNumber}", player.RowNumber);
            }
        }

        /// <summary>
        /// Reloads players without unpairing the station first.
        /// </summary>
        public async Task RefreshPlayersFromGFApi() => await GetPlayersFromGFApi(unpairBeforeLoad: false);

        public async Task GetPlayersFromGFApi(bool unpairBeforeLoad = true)
        {
            try
            {
                // Works only in MainEvent mode with a main event source selected.
                if (SelectedDataSourceMode != DataSourceMode.MainEvent ||
                    SelectedMainEventSource is null)
                    return;

                IsBusy = true;

                if (unpairBeforeLoad)
                {
                    await UnpairStation();
                }

                // All queues, history, selections, filters and collections are reset before
                // loading. If the load fails or returns null, the view is left empty.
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

                // The load runs through the retry pipeline inside the validation-reload helper,
                // and a null result stops here.
                var players = await LoadPlayersWithValidationReloadAsync(async () =>
                    await _retryPipeline.ExecuteAsync(async token =>
                        await _playerPersistanceService.LoadPlayersAsync()));

                if (players is null)
                    return;

                // Players are stored sorted by last name, then shown either all at once or grouped
                // by age group.
                SetPlayersListUnfiltered(players.OrderBy(x => x.LastName).ToList());

                if (FlattenPlayerList)
                    AddAllPlayersToGrid();
                else
                    AddAgeGroup(playersListUnfiltered);

                // The snapshot is broadcast only after the grid has been filled from the new data.
                await BroadcastPlayerDataSnapshotAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error loading players from main event {MainEventId}",
                    SelectedMainEventSource?.MainEventID);
                await _messageBoxService.ShowError("Error", "Error loading players from Main Event.");
            }
            finally
            {
                // IsBusy is cleared on every exit, including the early return for a null result.
                IsBusy = false;
            }
        }

        public async Task RefreshMainEventSourceDataCore()
        {
            // Keeps the old selection so it can be restored by matching the trimmed MainEventID.
            // If no event matches, or the new list is empty, the selection stays null.
            var previouslySelected = SelectedMainEventSource;
            var events = await _playerPersistanceService.RefreshMainEventsAsync();

            // Cleared only once the new list is in, so overlapping refreshes do not add it twice.
            SelectedMainEventSource = null;
            MainEventsCollection.Clear();

            if (events.Count > 0)
            {
                foreach (var evt in events)
                    MainEventsCollection.Add(evt);

                if (previouslySelected is not null)
                {
                    SelectedMainEventSource = MainEventsCollection
                        .FirstOrDefault(x => x.MainEventID?.Trim() == previouslySelected.MainEventID?.Trim());
                }
            }
        }

        /// <summary>True once a main-event list has been loaded, so the player tab refreshes it on load.</summary>
        public bool IsAvailableMainEvent => MainEventsCollection.Count > 0;

        /// <summary>
        /// Same as RefreshMainEventSourceDataCore, under another name.
        /// </summary>
        public Task FetchMainEvents() => RefreshMainEventSourceDataCore();

        private static bool IsNetworkException(Exception ex)
        {
            // Treats timeouts, cancellations, HTTP and socket failures as network errors. A
            // GoogleApiException counts only for status 500, 502, 503 or 504, so a 404 gives false
            // and a 503 gives true. Only the direct InnerException is checked for a
            // SocketException.
            return ex is TimeoutException
                || ex is TaskCanceledException
                || ex is HttpRequestException
                || ex is CustomNetworkException
                || ex is Google.GoogleApiException gae && (
                    gae.HttpStatusCode == System.Net.HttpStatusCode.InternalServerError ||
                    gae.HttpStatusCode == System.Net.HttpStatusCode.BadGateway ||
                    gae.HttpStatusCode == System.Net.HttpStatusCode.ServiceUnavailable ||
                    gae.HttpStatusCode == System.Net.HttpStatusCode.GatewayTimeout
                )
                || ex.InnerException is System.Net.Sockets.SocketException
                || ex is IOException {InnerException: System.Net.Sockets.SocketException};
        }
    }
}
