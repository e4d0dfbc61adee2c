/*
 * Lets an operator step through players from a queue of next rows and a stack of previous rows,
 * each guarded by its own lock, and auto-selects the queued head when nothing is selected,
 * switching search and age/team filters first if needed. It also sends the loaded players to the
 * SignalR client as chunked snapshots, mirrors upload job processor events onto on-screen rows and
 * queue counters, and loads and saves settings through a map from property name to write action. A
 * Templified readiness check runs with cancellation, so only the newest check updates status.
 * UI-bound state is read and written through OnUi/OnUiAsync, and the final auto-selection shares
 * _selectionLock with other selection paths.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Clients;
using DalveTro.Models;
using DalveTro.Models.Templified;
using DalveTro.Services;
using LiteDB;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using Microsoft.Extensions.Logging;
using Polly;
using Polly.Retry;
using Projektanker.Icons.Avalonia;
using Serilog;
using Serilog.Events;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using Ursa.Controls;
using Vanara.PInvoke;

namespace DalveTro.ViewModels
{
    public partial class TetherViewModel : ViewModelBase
    {
        /// <summary>
        /// Selects the queued row only when no player is selected and the row is still at the head
        /// of the next-players queue. It looks the row up in the unfiltered list, clears any
        /// search, moves the age/team filter to the player's values unless the list is flattened,
        /// and then assigns the matching visible item. Every early exit leaves the current
        /// selection unchanged.
        /// </summary>
        private async Task TrySelectQueuedPlayerIfNoSelectionAsync(int queuedPlayerRowNumber)
        {
            // Row numbers of zero or below count as "no player" in this file, so there is nothing
            // to select.
            if (queuedPlayerRowNumber <= 0)
            {
                return;
            }

            try
            {
                // Only attempt if there is currently no selected player.
                if (await OnUiAsync(() => SelectedPlayer is not null))
                {
                    return;
                }

                // The queue head is rechecked under its lock. If the queue is empty, or another
                // row has been queued first since this call was scheduled, the method does
                // nothing.
                int expected;
                lock (_nextPlayersQueueLock)
                {
                    if (!_nextPlayersQueue.TryGetNext(out expected) || expected != queuedPlayerRowNumber)
                    {
                        return;
                    }
                }

                // The unfiltered list is searched, so the player is found even when the current
                // search or filter hides it.
                var playerFromUnfilter = await OnUiAsync(() => FindPlayerByRowNumber(queuedPlayerRowNumber));
                if (playerFromUnfilter is null)
                {
                    return;
                }

                // Trimmed values are both compared and assigned. For example, a stored age group
                // of " U10 " becomes "U10" before it is checked against the selected filter.
                var targetAge = (playerFromUnfilter.AgeGroup ?? string.Empty).Trim();
                var targetTeam = (playerFromUnfilter.Team ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(targetAge) || string.IsNullOrWhiteSpace(targetTeam))
                {
                    // Cannot safely determine the required filter context.
                    return;
                }

                // All filter-related UI state is read in one UI call, so the decisions below work
                // from one consistent snapshot instead of values read at different moments.
                var state = await OnUiAsync(() => new
                {
                    FlattenPlayerList,
                    SearchNotBlank = !string.IsNullOrWhiteSpace(SearchText),
                    SelectedAge = (SelectedAgeGroup ?? string.Empty).Trim(),
                    SelectedTeam = (SelectedTeam ?? string.Empty).Trim()
                });

                // If a search filter is active, clear it first so the target player can be visible.
                if (state.SearchNotBlank)
                {
                    // The lambda returns a typed null only so the call has a result type for
                    // OnUiAsync.
                    await OnUiAsync(() =>
                    {
                        SearchText = null;
                        return (string?)null;
                    });
                }

                // If the player list isn't flattened, make sure we're on the player's age/team filter.
                if (!state.FlattenPlayerList)
                {
                    // The comparison is ordinal, so a case difference such as "u10" against "U10"
                    // still counts as a mismatch and triggers the filter switch.
                    if (!string.Equals(state.SelectedAge, targetAge, StringComparison.Ordinal) ||
                        !string.Equals(state.SelectedTeam, targetTeam, StringComparison.Ordinal))
                    {
                        // The flag is raised before both assignments and cleared in finally, so it
                        // is reset even if the team change handling throws.
                        isTeamChangeHandlerSuspended = true;
                        try
                        {
                            await OnUiAsync(async () =>
                            {
                                SelectedAgeGroup = targetAge;
                                SelectedTeam = targetTeam;
                                // The handler is awaited after both the age group and the team are
                                // set, so it runs with the complete target filter rather than half
                                // of it.
                                await HanndleSelectedTeamChange();
                            });
                        }
                        finally
                        {
                            isTeamChangeHandlerSuspended = false;
                        }
                    }
                }

                // When a slate must be photographed first, the filter switch may have left an
                // unphotographed slate selected. That selection is kept and the queued player is
                // not forced over it.
                if (IsSlateRequiredAsFirstPhoto)
                {
                    bool currentIsSlate = await OnUiAsync(() => SelectedPlayer is not null && IsSlate(SelectedPlayer) && !SelectedPlayer.Photographed);
                    if (currentIsSlate)
                    {
                        _logger.LogDebug(
                            "Auto-select skipped: slate selected after filter switch. row={RowNumber}",
                            playerFromUnfilter.RowNumber);
                        return;
                    }
                }

                // Final guard + assignment, still serialized with other selection paths.
                await _selectionLock.WaitAsync();
                try
                {
                    // The selection is checked again on the UI thread because the earlier awaits
                    // let other paths select a player. The item is taken from
                    // PlayerItemsCollection so the assigned instance is one the list actually
                    // shows. If the player is filtered out there, nothing is assigned.
                    var selected = await OnUiAsync(() =>
                    {
                        if (SelectedPlayer is not null)
                        {
                            return false;
                        }

                        var match = PlayerItemsCollection?.FirstOrDefault(x => x.RowNumber == playerFromUnfilter.RowNumber);
                        if (match is null)
                        {
                            return false;
                        }
                        SelectedPlayer = match;
                        return true;
                    });

                    if (!selected)
                    {
                        _logger.LogDebug(
                            "Auto-select did not occur (selection appeared or player not visible). row={RowNumber}",
                            playerFromUnfilter.RowNumber);
                        return;
                    }
                }
                finally
                {
                    // The lock is released in finally, which covers the early return and any
                    // exception from the UI call.
                    _selectionLock.Release();
                }

                _logger.LogDebug(
                    "Auto-selected queued player because SelectedPlayer was null. row={RowNumber} barcode={Barcode}",
                    playerFromUnfilter.RowNumber,
                    playerFromUnfilter.Barcode);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so a caller that does not await this method
                // never sees an unobserved exception.
                _logger.LogError(ex, "Auto-select failed for queued row={RowNumber}", queuedPlayerRowNumber);
            }
        }

        /// <summary>
        /// Position refresh runs only when something was removed, and it runs outside the lock, so
        /// the lock is held only for the count and the clear.
        /// </summary>
        private void ClearNextPlayersQueue()
        {
            bool hadItems;
            lock (_nextPlayersQueueLock)
            {
                hadItems = _nextPlayersQueue.Count > 0;
                _nextPlayersQueue.Clear();
            }

            if (hadItems)
            {
                RefreshNextQueuePositions();
            }
        }

        /// <summary>
        /// Ignores null players and non-positive rows, and does not push a row that is already on
        /// top. Pushing 5 then 5 leaves one 5, while 5, 7, 5 keeps all three. The previous-player
        /// command is re-evaluated on the UI thread after each push or skip past the guards.
        /// </summary>
        private void PushPreviousPlayerHistory(PlayerItem? player)
        {
            if (player is null || player.RowNumber <= 0)
            {
                return;
            }

            lock (_previousPlayersHistoryLock)
            {
                if (_previousPlayersHistory.Count > 0 && _previousPlayersHistory.Peek() == player.RowNumber)
                {
                    return;
                }

                _previousPlayersHistory.Push(player.RowNumber);
            }

            OnUi(() => SelectPreviousPlayerCommand.NotifyCanExecuteChanged());
        }

        /// <summary>
        /// Pops until it finds a positive row and discards any non-positive entries on the way. On
        /// an empty stack it returns false with rowNumber 0. It does not notify the previous-player
        /// command, so callers must do that if the stack's emptiness changes.
        /// </summary>
        private bool TryPopPreviousPlayerRowNumber(out int rowNumber)
        {
            lock (_previousPlayersHistoryLock)
            {
                while (_previousPlayersHistory.Count > 0)
                {
                    var candidate = _previousPlayersHistory.Pop();
                    if (candidate > 0)
                    {
                        rowNumber = candidate;
                        return true;
                    }
                }
            }

            rowNumber = 0;
            return false;
        }

        /// <summary>
        /// Clearing always notifies the command, even when the stack was already empty.
        /// </summary>
        private void ClearPreviousPlayersHistory()
        {
            lock (_previousPlayersHistoryLock)
            {
                _previousPlayersHistory.Clear();
            }

            OnUi(() => SelectPreviousPlayerCommand.NotifyCanExecuteChanged());
        }

        /// <summary>
        /// The count is read under the same lock the writers use. The value is true whenever the
        /// stack holds any entry.
        /// </summary>
        public bool CanSelectPreviousPlayer
        {
            get
            {
                lock (_previousPlayersHistoryLock)
                {
                    return _previousPlayersHistory.Count > 0;
                }
            }
        }

        /// <summary>
        /// Returns the first positive queued row that is not the selected row. With a queue of [12,
        /// 15] and row 12 selected it yields 15. FirstOrDefault gives 0 when nothing qualifies, and
        /// that 0 is what makes the method return false. SelectedPlayer is read here directly, not
        /// through the UI dispatcher.
        /// </summary>
        private bool TryGetNextQueuedPlayerBeyondCurrent(out int rowNumber)
        {
            lock (_nextPlayersQueueLock)
            {
                var currentRow = SelectedPlayer?.RowNumber ?? 0;
                rowNumber = _nextPlayersQueue.Items.FirstOrDefault(row => row > 0 && row != currentRow);
                return rowNumber > 0;
            }
        }

        public bool CanSelectNextQueuedPlayer => HasQueuedPlayerBeyondCurrent;

        /// <summary>
        /// Adds no handling of its own; failures surface as SavePlayerAsync reports them.
        /// </summary>
        private async Task SavePlayerFromSignalRAsync(PlayerItem player)
        {
            await SavePlayerAsync(player);
        }

        /// <summary>
        /// Null strings become empty and a null RowNumber becomes 0, which the rest of this file
        /// treats as no row. The Updated flag turns into the current local time or null.
        /// ParentPhone is copied without a default, so it can stay null.
        /// </summary>
        private PlayerItem CreatePlayerFromUpdateRequest(PlayerUpdateRequest playerUpdateRequest)
        {
            // Build a PlayerItem from the update request, then trim its string values
            var fromSignalRPlayer = new PlayerItem
            {
                RowNumber = playerUpdateRequest.RowNumber ?? 0,
                Barcode = playerUpdateRequest.Barcode ?? string.Empty,
                FirstName = playerUpdateRequest.FirstName ?? string.Empty,
                LastName = playerUpdateRequest.LastName ?? string.Empty,
                JerseyNumber = playerUpdateRequest.JerseyNumber ?? string.Empty,
                AgeGroup = playerUpdateRequest.AgeGroup ?? string.Empty,
                Team = playerUpdateRequest.Team ?? string.Empty,
                MainEventCode = playerUpdateRequest.MainEventCode ?? string.Empty,
                EventCode = playerUpdateRequest.EventCode ?? string.Empty,
                Updated = playerUpdateRequest.Updated ? DateTimeOffset.Now : null,
                Photographed = playerUpdateRequest.Photographed,
                ParentPhone = playerUpdateRequest.ParentPhone
            };
            fromSignalRPlayer.TrimStrings();
            return fromSignalRPlayer;
        }

        /// <summary>
        /// Finds a player by rowNumber in the playersListUnfiltered
        /// </summary>
        private PlayerItem? FindPlayerByRowNumber(int rowNumber)
        {
            // Returns null for non-positive rows or when the unfiltered list is not loaded. If
            // several players share a row number, the first one wins.
            if (rowNumber <= 0)
                return null;

            // A local copy makes the null check and the search use the same list, even if the
            // field is reassigned in between.
            var playersListUnfiltered = this.playersListUnfiltered;
            if (playersListUnfiltered == null)
                return null;

            return playersListUnfiltered.FirstOrDefault(x => x.RowNumber == rowNumber);
        }

        /// <summary>
        /// Peer names are trimmed, blanks are dropped, and the rest are sorted case-insensitively
        /// and joined one per line. For example, [" desk B", "", "Desk a"] becomes "Desk a" then
        /// "desk B". A null list yields an empty string. The text is built on the calling thread
        /// and only the assignment runs on the UI thread.
        /// </summary>
        private void ZaldeviaSignalRClient_OnWebPeersChanged(IReadOnlyList<QueueMemberInfo> webPeers)
        {
            var names = string.Join(
                Environment.NewLine,
                (webPeers ?? Array.Empty<QueueMemberInfo>())
                    .Select(peer => peer.DisplayName?.Trim() ?? string.Empty)
                    .Where(name => !string.IsNullOrWhiteSpace(name))
                    .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));

            OnUi(() =>
            {
                this.PairedWebClientName = names;
            });
        }

        /// <summary>
        /// The send is not awaited. SendPlayerDataSnapshotAsync catches and logs its own failures,
        /// so the discarded task does not fault unobserved.
        /// </summary>
        private void ZaldeviaSignalRClient_OnPlayerDataRequested(string requestingConnectionId)
        {
            _logger.LogDebug(
                "PlayerDataRequested received. requesterConnectionId={RequestingConnectionId}",
                requestingConnectionId);

            _ = SendPlayerDataSnapshotAsync(requestingConnectionId, showNotification: true);
        }

        /// <summary>
        /// Converts every player into an "existing" update request stamped with this station's
        /// StationId and the requester's id. Updated becomes a flag, the reverse of
        /// CreatePlayerFromUpdateRequest, so the original timestamp is not sent. The unfiltered
        /// list is used when it has players; otherwise the possibly filtered visible collection is
        /// used.
        /// </summary>
        private List<PlayerUpdateRequest> BuildPlayerDataSnapshot(string customerStationId)
        {
            // Prefer playersListUnfiltered if populated, otherwise use PlayerItemsCollection.
            var source = (playersListUnfiltered is { Count: > 0 })
                ? playersListUnfiltered
                : (PlayerItemsCollection ?? Enumerable.Empty<PlayerItem>());

            // Materialize to avoid re-enumerating an ObservableCollection during iteration issues.
            return source
                .ToList()
                .Select(p => new PlayerUpdateRequest(
                    RowNumber: p.RowNumber,
                    Barcode: p.Barcode ?? string.Empty,
                    FirstName: p.FirstName ?? string.Empty,
                    LastName: p.LastName ?? string.Empty,
                    JerseyNumber: p.JerseyNumber ?? string.Empty,
                    AgeGroup: p.AgeGroup ?? string.Empty,
                    Team: p.Team ?? string.Empty,
                    MainEventCode: p.MainEventCode ?? string.Empty,
                    EventCode: p.EventCode ?? string.Empty,
                    Updated: p.Updated.HasValue,
                    Photographed: p.Photographed,
                    ParentPhone: p.ParentPhone,
                    StationId: StationId,
                    MessageType: "existing",
                    CustomerStationId: customerStationId ?? string.Empty))
                .ToList();
        }
        /// <summary>
        /// A broadcast has no requesting station, so it sends an empty customer station id and
        /// shows no notification.
        /// </summary>
        private async Task BroadcastPlayerDataSnapshotAsync()
        {
            await SendPlayerDataSnapshotAsync(customerStationId: string.Empty, showNotification: false);
        }
        /// <summary>
        /// Splits the snapshot into PlayerDataChunkSize pieces that all share one sync id, and
        /// stamps each piece with its index and the total count. If the size were 100, 250 players
        /// would give Ceiling(2.5) = 3 chunks of 100, 100 and 50, with indexes 0 to 2. An empty
        /// snapshot sends nothing.
        /// </summary>
        private async Task SendPlayerDataSnapshotAsync(string customerStationId, bool showNotification)
        {
            try
            {
                var allPlayers = BuildPlayerDataSnapshot(customerStationId);

                if (allPlayers.Count == 0)
                {
                    _logger.LogDebug("Skipping player data sync because there are no players loaded.");
                    return;
                }

                var syncId = Guid.NewGuid().ToString();
                var totalChunks = Math.Max(1, (int)Math.Ceiling(allPlayers.Count / (double)PlayerDataChunkSize));

                for (var chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
                {
                    var chunkPlayers = allPlayers
                        .Skip(chunkIndex * PlayerDataChunkSize)
                        .Take(PlayerDataChunkSize)
                        .ToList();

                    var chunk = new PlayerDataChunk(
                        SyncId: syncId,
                        ChunkIndex: chunkIndex,
                        TotalChunks: totalChunks,
                        Players: chunkPlayers);

                    // Chunks are sent one at a time in index order. If a send throws, the
                    // remaining chunks are not sent, the catch logs the failure, and no success
                    // notification appears.
                    await _zaldeviaSignalRClient.SendPlayerDataAsync(chunk);
                }
                if (showNotification)
                {
                    _notificationService.Info(
                        "Player data sent",
                        $"Sent {allPlayers.Count} players to server.");
                }

                _logger.LogInformation(
                    "Sent player data snapshot. CustomerStationId={CustomerStationId} Players={PlayerCount}, Chunks={ChunkCount}",
                    customerStationId,
                    allPlayers.Count,
                    totalChunks);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to send player data snapshot. CustomerStationId={CustomerStationId}", customerStationId);
            }
        }
        /// <summary>
        /// Reacts only to completed ProcessPhoto jobs that carry a player while the visible
        /// collection exists. A look is recorded only when both its name and its signed link are
        /// non-blank after trimming. The row is then found in the unfiltered list by row number on
        /// the UI thread.
        /// </summary>
        private void UploadJobProcessor_JobCompleted(object? sender, JobCompletedEventArgs e)
        {
            try
            {
                var job = e?.Job;
                if (job is null || job.JobType != JobType.ProcessPhoto)
                {
                    return;
                }

                var playerUploaded = job.Player;
                if (playerUploaded is null || PlayerItemsCollection is null)
                {
                    return;
                }

                var lookName = job.PhotoLookName?.Trim();
                var lookUrl = job.CurrentLookSignedUrl?.Trim();
                var hasLook = !string.IsNullOrWhiteSpace(lookName) && !string.IsNullOrWhiteSpace(lookUrl);

                OnUi(() =>
                {
                    // The processor has stored the look's link and the photographed state; the
                    // on-screen row takes them too.
                    var row = FindPlayerByRowNumber(playerUploaded.RowNumber);
                    if (row is null) return;
                    if (hasLook) row.UpsertLookPhoto(lookName!, lookUrl!);
                    // The photographed and processed state is set only when the job says so; a
                    // completed job without that flag changes only the look.
                    if (job.IsUpdatePlayerPhotographed)
                    {
                        row.Photographed = true;
                        row.Status = PlayerItemStatus.Processed;
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling JobCompleted");
            }
        }

        /// <summary>
        /// Processor events can arrive off the UI thread, so the snapshot is applied through the
        /// dispatcher.
        /// </summary>
        private void UploadJobProcessor_QueueStateChanged(object? sender, TetherQueueStateChangedEventArgs e)
        {
            OnUi(() => ApplyQueueSnapshot(e.Snapshot));
        }

        /// <summary>
        /// The paused jobs and integration failures are kept for
        /// ShowTetherJobsNeedingAttentionAsync, while their counts feed the bound properties.
        /// </summary>
        private void ApplyQueueSnapshot(TetherQueueSnapshot snapshot)
        {
            UploadQueueCount = snapshot.ActivePhotoJobCount;
            _pausedTetherJobs = snapshot.PausedJobs;
            PausedTetherJobCount = snapshot.PausedJobs.Count;
            _pendingIntegrationFailures = snapshot.PendingIntegrationFailures;
            PendingIntegrationFailureCount = snapshot.PendingIntegrationFailures.Count;
        }

        /// <summary>
        /// Only the first paused job is offered for skipping; all pending integration failures are
        /// listed. Without a paused job it shows an alert only when failures exist, and otherwise
        /// shows nothing. With a paused job it asks for confirmation, asks the processor to skip
        /// that job, and reports a refused skip or an exception in an error box.
        /// </summary>
        [RelayCommand]
        private async Task ShowTetherJobsNeedingAttentionAsync()
        {
            var pausedJob = _pausedTetherJobs.FirstOrDefault();
            var integrationFailures = string.Join(
                Environment.NewLine + Environment.NewLine,
                _pendingIntegrationFailures.Select(x =>
                    $"Player: {x.PlayerName}{Environment.NewLine}{x.Integration}: waiting to retry{Environment.NewLine}{x.ErrorMessage}"));

            if (pausedJob is null)
            {
                if (!string.IsNullOrWhiteSpace(integrationFailures))
                {
                    await _messageBoxService.ShowAlert(
                        "Upload job needs attention",
                        integrationFailures + Environment.NewLine + Environment.NewLine
                        + "Correct any settings mentioned above and updated settings will be used on the next try.");
                }

                return;
            }

            // A blank player name falls back to the row, for example "row 42", and the jersey
            // suffix is left out when there is no jersey number.
            var playerName = string.IsNullOrWhiteSpace(pausedJob.PlayerName)
                ? $"row {pausedJob.PlayerRowNumber}"
                : pausedJob.PlayerName;
            var jersey = string.IsNullOrWhiteSpace(pausedJob.JerseyNumber)
                ? string.Empty
                : $" (jersey {pausedJob.JerseyNumber})";
            var error = string.IsNullOrWhiteSpace(pausedJob.ErrorMessage)
                ? "This upload job could not be completed."
                : pausedJob.ErrorMessage.Trim();
            var message =
                $"Player: {playerName}{jersey}{Environment.NewLine}" +
                $"Job: {pausedJob.JobType} (paused){Environment.NewLine}" +
                $"Error: {error}{Environment.NewLine}{Environment.NewLine}" +
                "Skipping will allow the upload queue to continue. No file will be deleted and Player status will not be changed.";
            if (!string.IsNullOrWhiteSpace(integrationFailures))
            {
                message = message + Environment.NewLine + Environment.NewLine + integrationFailures;
            }

            if (!await _messageBoxService.ShowConfirm("Upload job needs attention", message, "Skip Job", "Cancel"))
            {
                return;
            }

            try
            {
                // A refused skip comes back as a result, not an exception, so both outcomes are
                // checked.
                var result = await _uploadJobProcessor.SkipPausedJobAsync(pausedJob.JobId);
                if (!result.Skipped)
                {
                    await _messageBoxService.ShowError(
                        "Unable to skip job",
                        result.ErrorMessage ?? "The job could not be skipped.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error skipping paused tether job {JobId}", pausedJob.JobId);
                await _messageBoxService.ShowError("Unable to skip job", ex.Message);
            }
        }

        /// <summary>
        /// Retries any exception once after a delay of about two seconds, with jitter, so an
        /// operation runs at most twice. With a single retry, the linear backoff never grows past
        /// that base delay.
        /// </summary>
        private ResiliencePipeline CreateRetryPipeline()
        {
            RetryStrategyOptions retryOptions = new RetryStrategyOptions
            {

                ShouldHandle = new PredicateBuilder().Handle<Exception>(),
                BackoffType = DelayBackoffType.Linear,
                UseJitter = true,
                MaxRetryAttempts = 1,
                Delay = TimeSpan.FromSeconds(2),

                OnRetry = args =>
                {
                    Log.Debug("Retry attempt#:{AttemptNumber}", args.AttemptNumber);
                    return default;
                }
            };
            return new ResiliencePipelineBuilder().AddRetry(retryOptions).Build();
        }
        /// <summary>
        /// Copies stored tether settings into the view model and pushes the data source mode to the
        /// persistence service. It fills empty hot and sorted folder paths with defaults on the
        /// desktop and loads the saved photo looks.
        /// </summary>
        private void InitilizeSettings()
        {
            SelectedGoogleFolderId = _settingsService.TetherSelectedGoogleFolderId;
            SelectedDataSourceMode = _settingsService.TetherDataSourceMode;
            _playerPersistanceService.SetDataSourceMode(SelectedDataSourceMode);

            HotFolderPath = _settingsService.TetherHotFolderPath;
            SortedDestinationPath = _settingsService.TetherSortedDestinationPath;
            FlattenedDestinationPath = _settingsService.TetherFlattenedDestinationPath;
            FileNameExpression = _settingsService.TetherFileNameExpression;

            WebhookUrl = _settingsService.TetherWebHookUrl;
            IsWebhookUrlEnabled = _settingsService.TetherIsWebHookUrlEnabled;
            IsTemplifiedEnabled = _settingsService.TetherIsTemplifiedEnabled;
            // An enabled integration starts as Failed until CheckTemplifiedConnectionAsync records
            // a real result.
            TemplifiedStatus = IsTemplifiedEnabled
                ? TemplifiedConnectionStatus.Failed
                : TemplifiedConnectionStatus.Disabled;
            TemplifiedOrganizationName = string.Empty;
            IsUploadToRawEventEnabled = _settingsService.TetherIsUploadToRawEventEnabled;
            IsAutoAdvanceEnabled = _settingsService.TetherIsAutoAdvanceEnabled;
            IsSlateRequiredAsFirstPhoto = _settingsService.TetherIsSlateRequiredAsFirstPhoto;

            // The station id is ensured before it is read, so StationId is filled from the
            // settings service.
            _settingsService.EnsureStationId();
            StationId = _settingsService.StationId;
            StationDisplayName = _settingsService.StationDisplayName;

            _logger.LogInformation(
                "Station ID: {StationId} display name : {StationDisplayName}",
                StationId,
                StationDisplayName);

            if (string.IsNullOrEmpty(HotFolderPath))
            {
                HotFolderPath = GetDefaultFolder("Hot Folder");
            }
            if (string.IsNullOrEmpty(SortedDestinationPath))
            {
                SortedDestinationPath = GetDefaultFolder("Sorted");
            }

            // The handler is attached before the looks are added, so every loaded look gets its
            // property handler. Each Add also triggers a save of the whole list.
            PhotoLooksCollection.CollectionChanged += OnPhotoLooksCollectionChanged;
            foreach (var photoLook in _settingsService.PhotoLookList)
            {
                PhotoLooksCollection.Add(photoLook);
            }
        }

        /// <summary>
        /// Attaches the property handler to each added look and detaches it from each removed one.
        /// It then saves the whole list and re-evaluates the move and delete commands on the UI
        /// thread.
        /// </summary>
        private void OnPhotoLooksCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (PhotoLook item in e.NewItems)
                {
                    item.PropertyChanged += OnPhotoLookPropertyChanged;
                }
            }

            if (e.OldItems != null)
            {
                foreach (PhotoLook item in e.OldItems)
                {
                    item.PropertyChanged -= OnPhotoLookPropertyChanged;
                }
            }

            SaveSettings(nameof(PhotoLooksCollection));
            OnUi(() => MovePreviousPhotoLookCommand.NotifyCanExecuteChanged());
            OnUi(() => MoveNextPhotoLookCommand.NotifyCanExecuteChanged());
            OnUi(() => DeletePhotoLookCommand.NotifyCanExecuteChanged());
            
        }
        /// <summary>
        /// A change to any property of any look rewrites the full look list.
        /// </summary>
        private void OnPhotoLookPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            SaveSettings(nameof(PhotoLooksCollection));
        }
        /// <summary>
        /// Maps a property name to the write that stores that property in the settings service.
        /// Names without an entry, such as TemplifiedStatus or StationId, have no write here. The
        /// display name is trimmed on the way out, and the look list is saved as a copied list.
        /// </summary>
        private Dictionary<string, Action> CreateSettingsMaps()
        {
            return new Dictionary<string, Action>
            {
                { nameof(SelectedGoogleFolderId), () => _settingsService.TetherSelectedGoogleFolderId = SelectedGoogleFolderId },
                { nameof(SelectedDataSourceMode), () => _settingsService.TetherDataSourceMode = SelectedDataSourceMode },
                { nameof(HotFolderPath), () => _settingsService.TetherHotFolderPath = HotFolderPath },
                { nameof(SortedDestinationPath), () => _settingsService.TetherSortedDestinationPath = SortedDestinationPath },
                { nameof(FlattenedDestinationPath), () => _settingsService.TetherFlattenedDestinationPath = FlattenedDestinationPath },
                { nameof(FileNameExpression), () => _settingsService.TetherFileNameExpression = FileNameExpression },
                { nameof(WebhookUrl), () => _settingsService.TetherWebHookUrl = WebhookUrl },
                { nameof(IsWebhookUrlEnabled), () => _settingsService.TetherIsWebHookUrlEnabled = IsWebhookUrlEnabled },
                {
                    nameof(IsTemplifiedEnabled),
                    () => _settingsService.TetherIsTemplifiedEnabled = IsTemplifiedEnabled
                },
                {
                    nameof(IsUploadToRawEventEnabled),
                    () => _settingsService.TetherIsUploadToRawEventEnabled = IsUploadToRawEventEnabled
                },
                {
                    nameof(IsAutoAdvanceEnabled),
                    () => _settingsService.TetherIsAutoAdvanceEnabled = IsAutoAdvanceEnabled
                },
                { nameof(PhotoLooksCollection), () =>_settingsService.PhotoLookList = PhotoLooksCollection.ToList()},
                { nameof(IsSlateRequiredAsFirstPhoto), () => _settingsService.TetherIsSlateRequiredAsFirstPhoto = IsSlateRequiredAsFirstPhoto },
                { nameof(StationDisplayName), () => _settingsService.StationDisplayName = (StationDisplayName ?? string.Empty).Trim() }
            };
        }
        /// <summary>
        /// Builds a default folder path on the desktop. "Sorted" gets two extra segments, giving
        /// Desktop\Sorted\[A]\[T], while "Hot Folder" becomes Desktop\Hot Folder.
        /// </summary>
        private string GetDefaultFolder(string folderName)
        {
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var defaultFolder = Path.Combine(desktopPath, folderName);
            if (folderName == "Sorted")
            {
                defaultFolder = Path.Combine(defaultFolder, "[A]", "[T]");
            }
            return defaultFolder;
        }
        /// <summary>
        /// As an async void handler it must catch everything itself, since nothing awaits it. It
        /// runs the property's async work first, then saves the setting, then starts or resets the
        /// Templified check when that toggle changes. Any failure is logged and shown as a generic
        /// error.
        /// </summary>
        private async void TeetherViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            try
            {
                if (e.PropertyName != null)
                {
                    await PropertyChangedAsync(e.PropertyName);
                    SaveSettings(e.PropertyName);
                    if (e.PropertyName == nameof(IsTemplifiedEnabled))
                    {
                        if (IsTemplifiedEnabled)
                        {
                            await CheckTemplifiedConnectionAsync(force: true);
                        }
                        else
                        {
                            ResetTemplifiedConnectionStatus();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in PropertyChanged event handler");
                await _messageBoxService.ShowError("Error", "Encountered an error. Try Again.");
            }
        }
        /// <summary>
        /// Runs at most one check per run unless force is set. Each new check cancels the previous
        /// one and installs its own token source, and results are applied only while that source is
        /// still current and the integration is still enabled. If check A is pending when check B
        /// starts, A's token is cancelled, and when A returns the field no longer holds A, so A
        /// changes nothing.
        /// </summary>
        private async Task CheckTemplifiedConnectionAsync(bool force)
        {
            if (!IsTemplifiedEnabled)
            {
                ResetTemplifiedConnectionStatus();
                return;
            }

            if (!force && _hasCheckedTemplifiedConfigThisRun)
            {
                return;
            }

            _hasCheckedTemplifiedConfigThisRun = true;
            _templifiedConfigCheckCts?.Cancel();
            var currentCts = new CancellationTokenSource();
            _templifiedConfigCheckCts = currentCts;

            TemplifiedOrganizationName = string.Empty;
            TemplifiedStatus = TemplifiedConnectionStatus.Checking;
            try
            {
                var config = await _templifiedApiClient.GetFlowIngressConfigAsync(currentCts.Token);
                // A late result from a superseded or disabled check is dropped, so it cannot
                // overwrite a newer status.
                if (currentCts.IsCancellationRequested || _templifiedConfigCheckCts != currentCts || !IsTemplifiedEnabled)
                {
                    return;
                }

                TemplifiedOrganizationName = config.Organization.Name?.Trim() ?? string.Empty;
                TemplifiedStatus = config.Ingress.Ready
                    ? TemplifiedConnectionStatus.Ready
                    : TemplifiedConnectionStatus.NotReady;
            }
            catch (OperationCanceledException) when (currentCts.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                // A failure counts only if this check is still the current one, so an error from a
                // replaced check does not set Failed.
                if (_templifiedConfigCheckCts == currentCts && IsTemplifiedEnabled)
                {
                    TemplifiedOrganizationName = string.Empty;
                    TemplifiedStatus = TemplifiedConnectionStatus.Failed;
                    _logger.LogWarning(ex, "Unable to check Templified flow ingress readiness");
                }
            }
            finally
            {
                // The field is cleared only if it still holds this check's source, so a newer
                // check keeps its own. This check's source is always disposed.
                if (_templifiedConfigCheckCts == currentCts)
                {
                    _templifiedConfigCheckCts = null;
                }

                currentCts.Dispose();
            }
        }

        /// <summary>
        /// The field is detached before cancelling, so a running check sees it is no longer current
        /// and discards its result. The status then shows Disabled with no organization name.
        /// </summary>
        private void ResetTemplifiedConnectionStatus()
        {
            var currentCts = _templifiedConfigCheckCts;
            _templifiedConfigCheckCts = null;
            currentCts?.Cancel();
            TemplifiedOrganizationName = string.Empty;
            TemplifiedStatus = TemplifiedConnectionStatus.Disabled;
        }
    }
}
