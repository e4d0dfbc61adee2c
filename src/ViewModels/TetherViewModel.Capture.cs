/*
 * Drives the tethered capture workflow for the selected player. It watches a hot folder and shows
 * a preview of each arriving image. The photo is then accepted, which copies it to sorted, temp or
 * flat folders and queues an upload job, or rejected, which moves it to a retake folder. After
 * each accept the station moves to the next photo look and, where that returns true, to the next
 * queued player. A preview stays pending between the arrival handler and AcceptPhoto or
 * RejectPhoto; only those commands, or a failure, call ResumeNewFileNotification on the watcher
 * again. Property changes are routed through PropertyChangedAsync, and player selection from the
 * queue is serialized by _selectionLock.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DalveTro.Helpers;
using DalveTro.Models;
using DalveTro.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Polly;
using System.Diagnostics;

using DalveTro.Enums;
using DalveTro.Exceptions;
using LiteDB;

using System.IO;

using System.Linq.Expressions;

namespace DalveTro.ViewModels
{
    public partial class TetherViewModel : ViewModelBase
    {

        /// <summary>
        /// Dispatches side effects for a changed property by name; names not listed here are
        /// ignored. Most data-source changes first hide the success banner so it does not describe
        /// the previous data.
        /// </summary>
        private async Task PropertyChangedAsync(string propertyName)
        {
            switch (propertyName)
            {
                case nameof(SelectedDataSourceMode):
                    IsSuccessfullVisible = false;
                    HandleSelectedDataSourceModeChange();
                    break;
                case nameof(FlattenPlayerList):
                    IsSuccessfullVisible = false;
                    HandleFlattenPlayerListChange();
                    break;
                // A sheet change is acted on only in Google Sheets mode, so sheet selections left
                // over from another mode do nothing.
                case nameof(SelectedGoogleSheet):
                    {
                        if (SelectedDataSourceMode == DataSourceMode.GoogleSheets)
                        {
                            IsSuccessfullVisible = false;
                            await HandleSelectedSheetChange();
                        }
                    }
                    break;
                // Main-event players are fetched only when the photographer is valid; passing true
                // to GetPlayersFromGFApi is part of that call's own contract.
                case nameof(SelectedMainEventSource):
                    {
                        if (SelectedDataSourceMode == DataSourceMode.MainEvent && IsValidPhotographer)
                        {
                            IsSuccessfullVisible = false;
                            await GetPlayersFromGFApi(true);
                        }
                    }
                    break;
                case nameof(SelectedAgeGroup):
                    IsSuccessfullVisible = false;
                    UpdateTeamCollectionBasedOnAgeGroup();
                    break;
                case nameof(HotFolderPath):
                    HandleHotFolderPathChange();
                    break;
                // SelectNextPlayerAsync sets isTeamChangeHandlerSuspended while it sets age group
                // and team together, then calls HanndleSelectedTeamChange itself once; the early
                // return keeps the handler from running for the intermediate team value.
                case nameof(SelectedTeam):
                    if (isTeamChangeHandlerSuspended) return;
                    await HanndleSelectedTeamChange();
                    break;
                case nameof(SearchText):
                    FilterDataGrid();
                    break;
            }
        }

        /// <summary>
        /// Unpairs the station before loading, so the old pairing is not kept against a different
        /// sheet. The DummySheetID entry opens the Drive picker rather than loading players.
        /// </summary>
        private async Task HandleSelectedSheetChange()
        {
            if (SelectedGoogleSheet == null || string.IsNullOrEmpty(SelectedSheetId)) return;

            await UnpairStation();

            if (SelectedSheetId != DummySheetID)
            {
                await GetPlayersFromSelectedSheet();
            }
            else
            {
                await OpenDrivePicker();
            }

        }

        /// <summary>
        /// Runs the persistence action registered for this property in _settingsMap; properties
        /// without an entry, or a null map, are not saved.
        /// </summary>
        private void SaveSettings(string propertyName)
        {
            if (_settingsMap != null && _settingsMap.TryGetValue(propertyName, out Action? value))
            {
                value();
            }
        }
        private void HandleHotFolderPathChange()
        {
            try
            {
                // Only a running watcher moves to the new folder; with monitoring off, the folder
                // is watched when it is switched on. IsWatchingFiles stays false if the restart
                // throws. The error is logged here and not rethrown.
                if (!IsWatchingFiles) return;
                StopWatching();
                StartWatching();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error changing hot folder: {hotFolderPath}", HotFolderPath);
            }
        }

        /// <summary>
        /// Unpairs, records the new mode with the persistence service so later context snapshots
        /// carry it, and clears data loaded from the previous source.
        /// </summary>
        private void HandleSelectedDataSourceModeChange()
        {
            UnpairStation();
            _playerPersistanceService.SetDataSourceMode(SelectedDataSourceMode);
            ResetSheetData();
        }
        /// <summary>
        /// Age group and team are cleared first in both directions, because neither filter applies
        /// to the flat list and both must be chosen again when grouping returns.
        /// </summary>
        private void HandleFlattenPlayerListChange()
        {
            SelectedAgeGroup = null;
            SelectedTeam = null;

            if (FlattenPlayerList)
            {
                TeamCollection?.Clear();
                AgeGroupCollection?.Clear();
                AddAllPlayersToGrid();
            }
            else
            {
                // Leaving flat mode empties the grid and the search. AddAgeGroup then rebuilds the
                // age groups from the full unfiltered list, and players reappear once a team is
                // chosen.
                SelectedPlayer = null;
                PlayerItemsCollection?.Clear();
                SearchText = null;
                AddAgeGroup(playersListUnfiltered);
            }
        }

        /// <summary>
        /// Throws on a blank path and rethrows any failure after logging it, so callers see the
        /// error; IsWatchingFiles becomes true only after the service has started.
        /// </summary>
        public void StartWatching()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(HotFolderPath)) throw new InvalidOperationException("Hot folder path is not set.");

                // A missing hot folder is created rather than treated as an error, so a freshly
                // configured path can be watched at once.
                if (!string.IsNullOrEmpty(HotFolderPath) && !Directory.Exists(HotFolderPath))
                {
                    Directory.CreateDirectory(HotFolderPath);
                }

                // Detaching before attaching keeps exactly one subscription for each event even
                // when StartWatching is called again without StopWatching, so one file never
                // produces two previews.
                _fileWatcherService.NewImageArrived -= FileSystemWatcherService_NewImageArrived;
                _fileWatcherService.NewImageArrived += FileSystemWatcherService_NewImageArrived;

                _fileWatcherService.NewImageDiscarded -= FileSystemWatcherService_NewImageDiscarded;
                _fileWatcherService.NewImageDiscarded += FileSystemWatcherService_NewImageDiscarded;

                _fileWatcherService.StartWatching(HotFolderPath);
                IsWatchingFiles = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting watcher");
                throw;
            }
        }

        /// <summary>
        /// Handlers are detached before the service stops, so no late event reaches this view
        /// model. If stopping throws, IsWatchingFiles keeps its previous value and the error is
        /// rethrown.
        /// </summary>
        public void StopWatching()
        {
            try
            {
                _fileWatcherService.NewImageArrived -= FileSystemWatcherService_NewImageArrived;
                _fileWatcherService.NewImageDiscarded -= FileSystemWatcherService_NewImageDiscarded;

                _fileWatcherService.StopWatching();
                IsWatchingFiles = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping watcher service");
                throw;
            }
        }

        /// <summary>
        /// Called when the watcher drops a new file. If a preview is already pending, the overlay
        /// warns that an unhandled photo exists; with no preview nothing is shown.
        /// </summary>
        private void FileSystemWatcherService_NewImageDiscarded(object? sender, string e)
        {
            // The watcher raises its events on a worker thread; the bound state changes on the UI thread.
            if (!IsUiThread) { OnUi(() => FileSystemWatcherService_NewImageDiscarded(sender, e)); return; }
            if (PreviewImageSource != null)
            {
                IsExistingPhotoWarningOverlay = true;
                return;
            }

        }

        /// <summary>
        /// An async void event handler, so every failure must be caught inside it. Each exit that
        /// leaves no preview pending calls ResumeNewFileNotification so the watcher keeps
        /// delivering files.
        /// </summary>
        private async void FileSystemWatcherService_NewImageArrived(object? sender, string e)
        {
            if (!IsUiThread) { OnUi(() => FileSystemWatcherService_NewImageArrived(sender, e)); return; }
            ResetPhotoError();
            ResetExistingPhotoWarningOverlay();

            try
            {
                if (SelectedPlayer == null)
                {
                    IsPhotoAcceptError = true;
                    PhotoAcceptErrorText = "Select a player and try again";
                    _fileWatcherService.ResumeNewFileNotification();
                    return;
                }

                // When the player is not waiting for a photo or a slate photo, the file is
                // ignored. An error is shown only for missing required fields or unsaved edits;
                // otherwise the photo is dropped silently.
                if (!IsWaitingForPhoto && !IsWaitingForSlatePhoto)
                {
                    if (!HasRequiredPlayerFields(SelectedPlayer))
                    {
                        IsPhotoAcceptError = true;
                        PhotoAcceptErrorText = "Photo not accepted. Enter and save the missing " +
                            GetMissingRequiredPlayerFields(SelectedPlayer) + ".";
                    }
                    else if (HasUnsavedPlayerChanges)
                    {
                        IsPhotoAcceptError = true;
                        PhotoAcceptErrorText = "Photo not accepted. Save the player changes and try again.";
                    }
                    _fileWatcherService.ResumeNewFileNotification();
                    return;
                }

                IsSuccessfullVisible = false;
                // The path is kept for AcceptPhoto or RejectPhoto. Notifications are not resumed
                // on success, so no other file replaces this preview before the user decides.
                currentImagePath = e;

                // Decoding runs on a worker thread so the UI stays responsive; 800 is passed as
                // the thumbnail size argument.
                var imageSource = await Task.Run(() => _skiaSharpConverter.CreateThumbnailImageSourceFromFile(e, 800));
                // The preview is assigned before the null check, so a failed decode also clears
                // any earlier preview before the error is raised.
                PreviewImageSource = imageSource;

                if (imageSource == null) throw new Exception("Preview image is null. Check the file path or file format.");



                IsPhotoAcceptButtonEnabled = true;


            }
            catch (Exception ex)
            {
                // On failure the accept button is disabled and notifications resume, so the next
                // file can be previewed instead.
                IsPhotoAcceptButtonEnabled = false;
                _fileWatcherService.ResumeNewFileNotification();
                _logger.LogError(ex, "Error generating image source for {e}", e);
                await _messageBoxService.ShowError("Preview Error", "Error creating preview for photo:" + e);
            }
        }

        private void ResetPhotoError()
        {
            IsPhotoAcceptError = false;
            PhotoAcceptErrorText = string.Empty;
        }

        private void ResetExistingPhotoWarningOverlay()
        {
            IsExistingPhotoWarningOverlay = false;
        }

        /// <summary>
        /// Accepts the previewed photo for the current look. The finally block always clears the
        /// preview, resumes file notifications and ends the processing state, even after an early
        /// return from the guard.
        /// </summary>
        [RelayCommand]
        private async Task AcceptPhoto()
        {
            bool shouldSelectNextPlayer = false;

            try
            {
                if (SelectedPlayer == null || !IsPhotoAcceptButtonEnabled
                    || PhotoLooksCollection == null || PhotoLooksCollection.Count == 0) return;

                IsProcessingPhoto = true;
                ResetExistingPhotoWarningOverlay();
                // An out-of-range CurrentPhotoLookIndex throws here and ends in the catch block,
                // which shows the error.
                var currentLook = PhotoLooksCollection[CurrentPhotoLookIndex];
                var acceptedLookIndex = CurrentPhotoLookIndex;

                // uploading & replace existing photo
                if (IsExistingPhotographedInPreview)
                {
                    // Replaces a photo already taken for this look: the player is re-sent to the
                    // webhooks rather than creating a new file.
                    await AcceptExistingPhotoAsync(currentLook);
                }
                else
                {
                    await AcceptNewPhotoAsync(currentLook);
                }

                // Reached only when the accept did not throw, so a failed accept keeps the same
                // look and player. AcceptExistingPhotoAsync handles its own errors, so a failed
                // repost still reaches this step.
                shouldSelectNextPlayer = AdvancePhotoLookAfterAccept(SelectedPlayer, acceptedLookIndex);
                // With one look the index does not change, so the skip is not used up there.
                _suppressNextLookPreviewLoad = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in Accept Photo.");
                IsSuccessfullVisible = false;

                await _messageBoxService.ShowError("Error", "Error processing the photo." + Environment.NewLine
                + "Error Message:" + ex.Message);
            }
            finally
            {
                ResetPhotoDisplay();

                if (shouldSelectNextPlayer)
                {
                    // Moving to the next player runs after the preview is reset, so the new
                    // selection starts with an empty preview.
                    await AdvanceToNextQueuedPlayerAsync();
                }

                _fileWatcherService.ResumeNewFileNotification();
                IsProcessingPhoto = false;
            }
        }

        /// <summary>
        /// Builds a job for an already photographed look and re-sends it. A PhotoSequence that is
        /// not a number is sent as 0, for example an empty string.
        /// </summary>
        private async Task AcceptExistingPhotoAsync(PhotoLook currentLook)
        {
            try
            {
                int photoseq = int.TryParse(SelectedPlayer!.PhotoSequence, out var parsedSequency) ? parsedSequency : 0;
                string photoUrl = SelectedPlayer.GetLookPhotoUrl(currentLook.PhotoLookName);
                string photoUploadUrl = await GetSignedUrlForExistingLookAsync(photoUrl);
                var zapJob = new TetherPhotoUploadJob
                {
                    CurrentLookSignedUrl = photoUploadUrl,
                    Player = SelectedPlayer.Clone(),
                    SortedImagePath = SelectedPlayer.PhotoFileName,
                    EventName = CurrentSourceName,
                    CapturedAt = DateTimeOffset.Now,
                    DeviceId = StationId,
                    DeviceName = StationDisplayName,
                    PhotoSequence = photoseq,
                    PhotoLookIndex = CurrentPhotoLookIndex,
                    PhotoLookName = currentLook.PhotoLookName
                };

                // The Zapier repost gets a 20 second limit. The Templified repost runs only when
                // the look has Upload enabled.
                await _uploadJobProcessor.RePostToZapierAsync(zapJob, TimeSpan.FromSeconds(20));

                // overwrite template on Templified s3 target if look has upload enabled
                if (currentLook.Upload)
                {
                    await _uploadJobProcessor.RePostToTemplifiedAsync(zapJob);
                }

                // Cleared only on success; after a failure the preview still counts as an existing
                // photo, and the finally block in AcceptPhoto clears the display.
                IsExistingPhotographedInPreview = false;
                ResetPhotoDisplay();
            }
            catch (Exception ex)
            {
                string message = "Error posting data to Zapier/Templified.";
                _logger.LogError(ex, "Error posting to Zapier/Templified for existing photographed");

                // Configuration errors show their own message. Network errors, and errors the
                // classifier marks as suitable for background retry, show the generic internet
                // hint; anything else shows the default text.
                if (ex is WebhookConfigurationException)
                {
                    message = ex.Message;
                }
                else if (ex is CustomNetworkException || IsBackgroundRetrySuitable(ErrorClassifier.Classify(ex).Kind))
                {
                    message = "Error sending data to Zapier/Templified. Please check internet and try again later.";
                }

                await _messageBoxService.ShowError("Error", message);
            }
        }

        /// <summary>
        /// Returns a URL usable for uploading to the look's existing photo. A blank input returns
        /// an empty string.
        /// </summary>
        private async Task<string> GetSignedUrlForExistingLookAsync(string photoUrl)
        {
            photoUrl = (photoUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(photoUrl)) return string.Empty;

            // A value that is not an http URL is treated as an object key in the hi-res bucket and
            // signed for 7 days, for example a stored key such as "players/12/look1.jpg".
            if (!IsHttpUrl(photoUrl))
            {
                return await _s3Helper.GeneratePreSignedURL(Global.HiResAwsBucket, photoUrl, TimeSpan.FromDays(7));
            }

            // A signed URL is refreshed only when it has expired and its bucket and key can be
            // parsed from it. A URL that has not expired, cannot be parsed, or fails to re-sign is
            // returned unchanged.
            if (_s3Helper.IsS3SignedUrlExpired(photoUrl) &&
                _s3Helper.TryParseS3BucketAndKeyFromSignedUrl(photoUrl, out var bucketName, out var key))
            {
                var refreshedUrl = await _s3Helper.GeneratePreSignedURL(bucketName, key, TimeSpan.FromDays(7));
                if (!string.IsNullOrWhiteSpace(refreshedUrl))
                {
                    return refreshedUrl;
                }
            }

            return photoUrl;
        }

        /// <summary>
        /// Copies the hot-folder photo to its configured destinations, queues a processing job and
        /// removes the original. The number is taken from the old PhotoNumber and stored back only
        /// after queueing succeeds, so a failure before that retries with the same number.
        /// </summary>
        private async Task AcceptNewPhotoAsync(PhotoLook currentLook)
        {
            // 1. Determine using OLD PhotoNumber
            int nextPhotoNumber = PhotoNumber + 1;           // e.g., 4 → 5
            string fileName = Path.GetFileNameWithoutExtension(currentImagePath);

            // Get folder path in case of sort
            string destFolder = DirectoryHelper.GetTranslatedSortedFolderPath(SortedDestinationPath, SelectedPlayer);

            // Create folder if missing
            if (!Directory.Exists(destFolder))
            {
                Directory.CreateDirectory(destFolder);
            }

            // The name expression is filled from the player, the original file name and the new
            // photo number. The extension is then forced to .jpg, so a result "Smith_5.png"
            // becomes "Smith_5.jpg".
            string destFileName = DirectoryHelper.GetTranslatedFileName(FileNameExpression, SelectedPlayer, fileName, nextPhotoNumber);
            string fileNamePlusExt = Path.ChangeExtension(destFileName, ".jpg");
            string sortedDestFilePath = Path.Combine(destFolder, fileNamePlusExt);

            await _skiaSharpConverter.AddCopyRightsExifProfile(currentImagePath, SelectedPlayer!.Barcode);

            string tempDestFilePath = Path.Combine(tetherTempFolder, fileNamePlusExt);
            bool fileExistsInTemp = false;

            // ======  Sort — full size/quality from the hot folder; no temp copy unless you also opted Upload  ======
            bool sortCopyCreated = false;
            // A sorted copy takes priority over temp staging. With both Sorted and Upload set, no
            // temp copy is made, FileExistsInTemp stays false and the job carries the sorted path.
            if (currentLook.Sorted)
            {
                // The returned path may carry a collision suffix, so it replaces the planned path
                // and becomes the one logged and stored on the player.
                sortedDestFilePath = CopyToSorted(sortedDestFilePath);
                sortCopyCreated = true;
            }
            else if (currentLook.Upload)
            {
                tempDestFilePath = CopyToTemp(tempDestFilePath);
                fileExistsInTemp = true;
            }

            string? flattenPath = null;
            // Copy to Flatten if needed
            if (currentLook.Flat)
            {
                // The flat copy is independent of sort and temp; it stays null when the look is
                // not flat or no flattened destination is configured.
                flattenPath = CopyToFlattenDestination(fileNamePlusExt);
            }

            // Update Player photo before next queue dispatch
            SelectedPlayer!.PhotoSequence = nextPhotoNumber.ToString();
            // PhotoFileName changes only when a sorted file exists to point at; otherwise the
            // player keeps its previous file name.
            if (sortCopyCreated)
            {
                SelectedPlayer.PhotoFileName = Path.GetFileName(sortedDestFilePath);
            }

            // Log to file
            await _tetherLogger.LogAsync(SelectedPlayer, "Accept", currentImagePath, sortedDestFilePath, flattenPath, CurrentSourceName);

            // 3. Create Job
            var job = new TetherPhotoUploadJob
            {
                JobType = JobType.ProcessPhoto,
                Player = SelectedPlayer!.Clone(),
                PhotographerNumber = PhotographerNumber,
                TenantId = Global.TenantID,
                OriginalImagePath = currentImagePath,
                SortedImagePath = sortedDestFilePath,
                FileExistsInTemp = fileExistsInTemp,
                TempFolderImagePath = tempDestFilePath,
                EventName = CurrentSourceName,
                PersistanceContext = _playerPersistanceService.CreateContextSnapshot(),
                IsUpload = currentLook.Upload,
                IsUpdatePlayerPhotographed = true,
                IsUpdateEvent = true,
                CapturedAt = DateTimeOffset.Now,
                DeviceId = StationId,
                DeviceName = StationDisplayName,
                PhotoSequence = nextPhotoNumber,
                PhotoLookIndex = CurrentPhotoLookIndex,
                PhotoLookName = currentLook.PhotoLookName
            };

            // If queueing throws, the error is logged and rethrown, and the original file is kept.
            // Copies already made and the new PhotoSequence on the player remain.
            try
            {
                AddJobtoQueue(job);

                // Cleanup (after successful queue)
                File.Delete(currentImagePath);
                currentImagePath = null;

                // Update global count
                PhotoNumber = nextPhotoNumber;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error adding job to the queue :{@job}", job);
                throw;
            }

            // Set only after a successful queue; AcceptPhoto clears it again after choosing the
            // next look.
            _suppressNextLookPreviewLoad = true;
        }

        /// <summary>
        /// Moves to the next look and returns whether the next player should be selected. With 3
        /// looks, accepting index 1 selects index 2 and returns false. Accepting index 2 wraps to 0
        /// and returns IsAutoAdvanceEnabled.
        /// </summary>
        private bool AdvancePhotoLookAfterAccept(PlayerItem? player, int acceptedLookIndex)
        {
            if (player == null || PhotoLooksCollection == null || PhotoLooksCollection.Count == 0)
            {
                return false;
            }

            // A slate player is done after look 0, so the look resets and the station always moves
            // to the next player.
            if (IsSlate(player) && acceptedLookIndex == 0)
            {
                CurrentPhotoLookIndex = 0;
                return true;
            }

            var nextLookIndex = acceptedLookIndex + 1;
            if (nextLookIndex >= PhotoLooksCollection.Count)
            {
                CurrentPhotoLookIndex = 0;
                return IsAutoAdvanceEnabled;
            }

            CurrentPhotoLookIndex = nextLookIndex;
            return false;
        }

        /// <summary>
        /// Records the finished player, drops its queue row and selects the next one. Errors are
        /// only logged, so a failed move leaves the current selection.
        /// </summary>
        private async Task AdvanceToNextQueuedPlayerAsync()
        {
            try
            {
                var player = SelectedPlayer;
                var playerSnapshot = player?.Clone();
                if (playerSnapshot != null)
                {
                    EnqueuePhotographedUpdateAsync(playerSnapshot);
                }

                PushPreviousPlayerHistory(player);
                // The queued row of the finished player is removed here and not at selection time;
                // SelectNextPlayerAsync leaves a selected row in the queue. A null player passes
                // row 0.
                RemoveQueuedPlayerRow(player?.RowNumber ?? 0);
                await SelectNextPlayerAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error advancing to next queued player.");
            }
        }

        /// <summary>
        /// Picks the next player from the queue, switching filters when needed. Rows that can never
        /// be shown are removed and the loop continues. It returns false, leaving the row queued,
        /// when a target stays hidden after the switch. With an empty queue it falls back to the
        /// next row of the visible list.
        /// </summary>
        public async Task<bool> SelectNextPlayerAsync()
        {
            while (TryGetNextQueuedPlayerRowNumber(out var queuedPlayerRow))
            {
                _logger.LogDebug("SelectNextPlayerAsync: Current queuedPlayerRow={RowNum}", queuedPlayerRow);

                if (queuedPlayerRow <= 0)
                {
                    _logger.LogDebug("SelectNextPlayerAsync: skip queued row (invalid) row={Row}", queuedPlayerRow);
                    RemoveQueuedPlayerRow(queuedPlayerRow);
                    continue;
                }

                // If already selected, stop here
                if (SelectedPlayer?.RowNumber == queuedPlayerRow)
                {
                    _logger.LogDebug("SelectNextPlayerAsync: queued player already selected row={Row}", queuedPlayerRow);
                    return true;
                }

                // Find the player in the *full dataset* (not just the currently visible list)
                var playerFromUnfilter = FindPlayerByRowNumber(queuedPlayerRow);
                if (playerFromUnfilter == null)
                {
                    _logger.LogWarning("SelectNextPlayerAsync: skip row={Row} (not found in dataset)", queuedPlayerRow);
                    RemoveQueuedPlayerRow(queuedPlayerRow);
                    continue;
                }

                // We need age/team to switch filters when the target is not visible.
                var targetAge = (playerFromUnfilter.AgeGroup ?? string.Empty).Trim();
                var targetTeam = (playerFromUnfilter.Team ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(targetAge) || string.IsNullOrWhiteSpace(targetTeam))
                {
                    _logger.LogWarning("SelectNextPlayerAsync: skip row={Row} (missing age/team)", playerFromUnfilter.RowNumber);
                    RemoveQueuedPlayerRow(playerFromUnfilter.RowNumber);
                    continue;
                }

                var isFlattened = FlattenPlayerList;
                var isSearching = !string.IsNullOrWhiteSpace(SearchText);
                // In the flat list every player is visible, so only grouped mode compares age
                // group and team, ignoring case.
                var needSwitch =
                    !isFlattened &&
                    (!string.Equals(SelectedAgeGroup, targetAge, StringComparison.OrdinalIgnoreCase) ||
                     !string.Equals(SelectedTeam, targetTeam, StringComparison.OrdinalIgnoreCase));

                // Clear search first so the next selection is not hidden by the active text filter.
                if (isSearching)
                {
                    await OnUiAsync(() => SearchText = null);
                }

                // Switch age/team BEFORE locking the collection (lock isn't re-entrant-safe for filters/fills).
                if (!isFlattened && needSwitch)
                {
                    isTeamChangeHandlerSuspended = true;
                    try
                    {
                        await OnUiAsync(async () =>
                        {
                            SelectedAgeGroup = targetAge;
                            SelectedTeam = targetTeam;

                            // This should apply filtering/sorting for the new team (no manual Sort() here)
                            await HanndleSelectedTeamChange();
                        });
                    }
                    finally
                    {
                        isTeamChangeHandlerSuspended = false;
                    }

                    // If slate required, enforce slate-first
                    if (IsSlateRequiredAsFirstPhoto)
                    {
                        if (SelectedPlayer != null && IsSlate(SelectedPlayer) && !SelectedPlayer.Photographed)
                        {
                            return true;
                        }
                    }
                }

                // Now select the row in the *visible* collection (do it under selection lock)
                await _selectionLock.WaitAsync();
                try
                {
                    var coll = PlayerItemsCollection;
                    // A continue inside this try still runs the finally block, so the lock is
                    // released before the next queued row is tried.
                    if (coll == null || coll.Count == 0)
                    {
                        // Visible list becomes empty, continue searching
                        RemoveQueuedPlayerRow(playerFromUnfilter.RowNumber);
                        continue;
                    }

                    var result = coll.FirstOrDefault(x => x.RowNumber == playerFromUnfilter.RowNumber);

                    // If the switch didn't happen to include it (sorting/filter differences), abort cleanly
                    if (result == null)
                    {
                        _logger.LogWarning("SelectNextPlayerAsync: row={Row} not visible after filter switch; keeping it queued", playerFromUnfilter.RowNumber);
                        return false;
                    }

                    var oldRow = SelectedPlayer?.RowNumber;

                    SelectedPlayer = result;
                    _logger.LogDebug("SelectNextPlayerAsync: SELECTED from queue oldRow={OldRow} newRow={NewRow}", oldRow, result.RowNumber);

                    return true;
                }
                finally
                {
                    _selectionLock.Release();
                }
            }

            // 2) Queue is exhausted → fallback to old sequential logic
            _logger.LogDebug("SelectNextPlayerAsync: queue exhausted, using fallback sequential selection.");

            // Fallback: the player after the current one in the visible list. It returns false
            // with no selection, when the selection is not in the list (IndexOf gives -1), or at
            // the last row.
            await _selectionLock.WaitAsync();
            try
            {
                var coll = PlayerItemsCollection;
                if (coll == null || coll.Count == 0)
                {
                    return false;
                }

                var currentIndex = SelectedPlayer is null ? -1 : coll.IndexOf(SelectedPlayer);
                var nextIndex = currentIndex + 1;

                if (currentIndex < 0 || nextIndex >= coll.Count)
                    // We are last player, or no current selection (-1)
                    return false;

                SelectedPlayer = coll[nextIndex];

                return true;
            }
            finally
            {
                _selectionLock.Release();
            }
        }


        /// <summary>
        /// Selects the first visible player. It returns false when the list is empty or that player
        /// is already selected, so callers can tell whether the selection changed.
        /// </summary>
        public async Task<bool> SelectFirstPlayerAsync()
        {
            await _selectionLock.WaitAsync();
            try
            {
                var coll = PlayerItemsCollection;
                if (coll.Count == 0) return false;

                var next = coll[0];
                if (ReferenceEquals(SelectedPlayer, next)) return false;

                SelectedPlayer = next;
                return true;
            }
            finally
            {
                _selectionLock.Release();
            }
        }

        private void ResetPhotoDisplay()
        {
            PreviewImageSource = null;
            IsPhotoAcceptButtonEnabled = false;
            ResetExistingPhotoWarningOverlay();
        }

        /// <summary>
        /// IsSaveEnabled is raised by hand, because the status change alone does not notify it, and
        /// the success banner is hidden before the job goes to the upload processor.
        /// </summary>
        private void AddJobtoQueue(TetherPhotoUploadJob job)
        {
            SelectedPlayer!.Status = PlayerItemStatus.Error;              // give a Change to the Save button to refresh
            OnPropertyChanged(nameof(IsSaveEnabled));
            IsSuccessfullVisible = false;
            _uploadJobProcessor.AddJobToQueue(job);
        }

        /// <summary>
        /// Copies, not moves, to the flattened folder, so the hot-folder file stays for the later
        /// delete. A name clash gets the next free name, and the actual path is returned for
        /// logging.
        /// </summary>
        private string? CopyToFlattenDestination(string fileNamePlusExt)
        {
            if (!string.IsNullOrEmpty(FlattenedDestinationPath))
            {
                if (!Directory.Exists(FlattenedDestinationPath)) Directory.CreateDirectory(FlattenedDestinationPath);
                string destinationFlattendPath = Path.Combine(FlattenedDestinationPath, fileNamePlusExt);
                if (File.Exists(destinationFlattendPath))
                {
                    destinationFlattendPath = DirectoryHelper.GetNextFileName(destinationFlattendPath);
                }
                File.Copy(currentImagePath, destinationFlattendPath);
                return destinationFlattendPath;
            }
            return null;
        }

        /// <summary>
        /// Uses the same rule as the flat copy: an existing file is never overwritten, and the
        /// caller must use the returned path because the name may change.
        /// </summary>
        private string CopyToSorted(string sortedDestFilePath)
        {
            if (File.Exists(sortedDestFilePath))
            {
                sortedDestFilePath = DirectoryHelper.GetNextFileName(sortedDestFilePath);
            }
            File.Copy(currentImagePath, sortedDestFilePath);
            return sortedDestFilePath;
        }

        private string CopyToTemp(string stagingDestFilePath)
        {
            if (File.Exists(stagingDestFilePath))
            {
                stagingDestFilePath = DirectoryHelper.GetNextFileName(stagingDestFilePath);
            }

            File.Copy(currentImagePath, stagingDestFilePath);
            return stagingDestFilePath;
        }


        /// <summary>
        /// Rejects the previewed photo. A new photo is moved to a retake folder; an existing look
        /// photo is cleared instead. The finally block runs on both paths and on errors, so the
        /// preview, the stored path and the watcher state always reset.
        /// </summary>
        [RelayCommand]
        private async Task RejectPhoto()
        {
            try
            {
                if (SelectedPlayer == null || IsPhotoAcceptButtonEnabled == false) return;
                IsProcessingPhoto = true;
                if (IsExistingPhotographedInPreview)
                {
                    await RejectExistingPhoto();
                    return;
                }
                string fileName = Path.GetFileNameWithoutExtension(currentImagePath);
                string sortedRootFolder = DirectoryHelper.GetTranslatedSortedFolderPath(SortedDestinationPath, SelectedPlayer);
                // The current PhotoNumber is used, not the next one, because a rejected photo does
                // not use up a number.
                string destFileName = DirectoryHelper.GetTranslatedFileName(FileNameExpression, SelectedPlayer, fileName, PhotoNumber);
                string fileNamePlusExt = Path.ChangeExtension(destFileName, ".jpg");

                // Step 1: Move to retake folder
                string retakeFolder = Path.Combine(sortedRootFolder, "retake");
                if (!Directory.Exists(retakeFolder))
                {
                    Directory.CreateDirectory(retakeFolder);
                }
                string archiveFileName = Path.Combine(retakeFolder, fileNamePlusExt);
                // Check for collisions, add next number if needed
                if (File.Exists(archiveFileName))
                {
                    archiveFileName = DirectoryHelper.GetNextFileName(archiveFileName);
                }

                // The log entry is written before the move, so a failed move is still logged as a
                // retake; the file then stays in the hot folder.
                await _tetherLogger.LogAsync(SelectedPlayer, "Retake", currentImagePath, archiveFileName, string.Empty, CurrentSourceName);
                // Overwrite is allowed, but the name has already been moved off any clash, so this
                // only matters if a file appears in between.
                File.Move(currentImagePath, archiveFileName, true);

                // Step 2: Reset display
                PreviewImageSource = null;
                IsPhotoAcceptButtonEnabled = false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error rejecting photo for player: {@player}", SelectedPlayer);
                await _messageBoxService.ShowError("Error", "Error in retake photo." + Environment.NewLine
                + "Error Message:" + ex.Message);
            }
            finally
            {
                IsProcessingPhoto = false;
                _fileWatcherService.ResumeNewFileNotification();
                ResetPhotoDisplay();
                currentImagePath = null;
            }
        }

        /// <summary>
        /// Removes the photo of the current look and resets the player to unphotographed. With no
        /// current look name, only the preview flag is cleared.
        /// </summary>
        private async Task RejectExistingPhoto()
        {
            IsExistingPhotographedInPreview = false;

            var photoLookName = (CurrentPhotoLookName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(photoLookName))
            {
                return;
            }

            SelectedPlayer!.RemoveLookPhoto(photoLookName);
            // These resets apply to the whole player even though only one look's photo is removed,
            // and IsSaveEnabled is raised so the Save button reflects the new status.
            SelectedPlayer.Status = PlayerItemStatus.NotProcessed;
            SelectedPlayer.Photographed = false;
            SelectedPlayer.PhotoFileName = string.Empty;
            SelectedPlayer.PhotoSequence = string.Empty;

            OnPropertyChanged(nameof(IsSaveEnabled));

            await ResetAndSavePlayerPhotographedStatus(photoLookName);
            // Step 2: Clear picture from preview and disable accept button
            ResetPhotoDisplay();
        }

        /// <summary>
        /// Saves the player, then writes the photographed status for the look with both URL
        /// arguments null. Each call has a 15 second limit, and failures are only logged, so the
        /// local reset stands even when saving fails.
        /// </summary>
        private async Task ResetAndSavePlayerPhotographedStatus(string lookName)
        {
            try
            {
                await _playerPersistanceService.SavePlayerAsync(SelectedPlayer!, TimeSpan.FromSeconds(15));
                await _playerPersistanceService.UpdatePhotographedStatusAsync(
                    SelectedPlayer!,
                    lookName,
                    null,
                    null,
                    SelectedPlayer!.PhotoFileName,
                    SelectedPlayer.PhotoSequence,
                    SelectedPlayer.Photographed,
                    TimeSpan.FromSeconds(15),
                    null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving photographed status for player: {@player}", SelectedPlayer);
            }
        }

        /// <summary>
        /// Stores the given URL for a look through the retry pipeline, passing it for both URL
        /// arguments. A null player, blank look name or blank URL does nothing, and a failure after
        /// all retries is only logged.
        /// </summary>
        private async Task SavePlayerUrlUpdates(PlayerItem? player, string lookName, string photoUrl)
        {
            try
            {
                if (player == null) return;
                lookName = (lookName ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(lookName) || string.IsNullOrWhiteSpace(photoUrl)) return;

                await _retryPipeline.ExecuteAsync(async (cancellationToken) =>
                {
                    await _playerPersistanceService.UpdatePhotographedStatusAsync(
                        player,
                        lookName,
                        photoUrl,
                        photoUrl,
                        player.PhotoFileName,
                        player.PhotoSequence,
                        player.Photographed,
                        TimeSpan.FromSeconds(15),
                        null);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error saving player updates: {@player}", SelectedPlayer);
            }
        }

        /// <summary>
        /// Applies the edit form to the selected player and saves it, restoring the previous values
        /// if anything fails.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSaveSelectedPlayerChanges))]
        private async Task SaveSelectedPlayerChanges()
        {
            PlayerItem? originalState = null;

            try
            {
                if (SelectedPlayer == null || !CanSaveSelectedPlayerChanges()) return;

                // The state is saved before the form is applied; the catch block uses it to
                // restore the player's fields and Updated time.
                originalState = SelectedPlayer.Clone();
                CommitEditFormToPlayer(SelectedPlayer);
                SelectedPlayer.Updated = DateTimeOffset.Now;

                // Both waiting flags depend on the edited fields, so they are raised by hand to
                // refresh capture readiness.
                OnPropertyChanged(nameof(IsWaitingForPhoto));
                OnPropertyChanged(nameof(IsWaitingForSlatePhoto));

                // A photo error is cleared once the required fields are complete, so a "missing
                // fields" message disappears after a successful edit.
                if (HasRequiredPlayerFields(SelectedPlayer))
                {
                    ResetPhotoError();
                }

                await SavePlayerAsync(SelectedPlayer);
                // The form is reloaded from the saved player, which clears its unsaved state.
                SetEditForm(SelectedPlayer);
                OnEditFieldChanged();
            }
            catch (Exception ex)
            {
                // Without a clone, for example when the guard returned early or Clone itself
                // failed, there is nothing to restore and only the error is shown.
                if (originalState != null)
                {
                    SelectedPlayer!.Updated = originalState.Updated;
                    SelectedPlayer.UpdateFrom(originalState, false);
                    OnEditFieldChanged();
                }

                await _messageBoxService.ShowError("Error", "Error saving player. " + Environment.NewLine
                    + "Error Details:" + ex.Message);
            }
        }

    }
}
