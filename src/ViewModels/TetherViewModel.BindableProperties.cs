/*
 * Reacts to bindable property changes on the tether view model. Data-source selections are saved
 * through the persistence service and raise a change for CurrentSourceName. Player and photo-look
 * changes reset the edit form, warnings, cancellation and preview state, then either load a
 * preview for a look that already has a photo or resume the file watcher's new-file notification.
 * All edit-field changes go to one handler, and three static helpers compare strings after
 * trimming, ignoring case.
 */
using DalveTro.Models;
using DalveTro.Enums;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace DalveTro.ViewModels
{
    public partial class TetherViewModel : ViewModelBase
    {
        #region Bindable Properties

        partial void OnSelectedGoogleSheetChanged(PickItem? value)
        {
            _playerPersistanceService.SetSelectedGoogleSheet(value);
            OnPropertyChanged(nameof(CurrentSourceName));
        }

        partial void OnSelectedDataSourceModeChanged(DataSourceMode value)
        {
            // Leaving MainEvent mode clears the main event selection and its sheet, and leaving
            // LocalCsv clears the file path. Setting these properties can run their own change
            // hooks, such as OnLocalCsvFileChanged, which save the cleared value before the mode
            // itself is saved below.
            if (value != DalveTro.Enums.DataSourceMode.MainEvent) SelectedMainEventSource = null;
            if (value != DalveTro.Enums.DataSourceMode.MainEvent) CurrentSheetMainEvent = null;

            if (value != DalveTro.Enums.DataSourceMode.LocalCsv) LocalCsvFile = string.Empty;

            _playerPersistanceService.SetDataSourceMode(value);
            OnPropertyChanged(nameof(CurrentSourceName));
        }

        partial void OnSelectedMainEventSourceChanged(MainEvents? value)
        {
            _playerPersistanceService.SetSelectedMainEvent(value);
            OnPropertyChanged(nameof(CurrentSourceName));
        }

        partial void OnCurrentPhotoLookIndexChanged(int value)
        {
            // Both navigation commands depend on the index, so their enabled state is re-evaluated
            // on every move.
            MovePreviousPhotoLookCommand.NotifyCanExecuteChanged();
            MoveNextPhotoLookCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(IsWaitingForPhoto));
            OnPropertyChanged(nameof(IsWaitingForSlatePhoto));

            // The flag is a one-shot. It is reset before returning, so only the very next index
            // change skips the preview logic.
            if (_suppressNextLookPreviewLoad)
            {
                _suppressNextLookPreviewLoad = false;
                return;
            }

            // With no player selected, only the notifications above run and no preview or watcher
            // state changes.
            if (SelectedPlayer == null)
                return;

            // An index outside the collection, for example -1 or Count, clears the preview instead
            // of reading a look name.
            if (PhotoLooksCollection == null || value < 0 || value >= PhotoLooksCollection.Count)
            {
                StartPreviewLoad(null, null);
                return;
            }

            string lookName = (CurrentPhotoLookName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(lookName))
            {
                StartPreviewLoad(null, null);
                return;
            }

            // Hvis spilleren allerede har en foto med dette PhotoLook, så skal vi undlade aktivering af filewatcher.
            // Fordi filewatcher altid skal være klar til at behandle for spillere uden photos.
            if (string.IsNullOrWhiteSpace(SelectedPlayer.GetLookPhotoUrl(lookName)))
            {
                StartPreviewLoad(null, null);
                _fileWatcherService.ResumeNewFileNotification();
                return;
            }

            // The player already has a photo URL for this look, so the stored photo is previewed
            // and the watcher is not resumed.
            StartPreviewLoad(SelectedPlayer, lookName);
        }

        partial void OnLocalCsvFileChanged(string value)
        {
            _playerPersistanceService.SetLocalCsvFile(value);
            OnPropertyChanged(nameof(CurrentSourceName));
        }

        partial void OnSelectedPlayerChanged(PlayerItem? value)
        {
            try
            {
                if (value is null) ClearEditForm();
                else SetEditForm(value);

                OnPropertyChanged(nameof(HasUnsavedPlayerChanges));
                OnPropertyChanged(nameof(HasRequiredEditFields));
                OnPropertyChanged(nameof(IsSaveEnabled));
                OnPropertyChanged(nameof(IsWaitingForPhoto));
                OnPropertyChanged(nameof(IsWaitingForSlatePhoto));
                SaveSelectedPlayerChangesCommand.NotifyCanExecuteChanged();
                _fileWatcherService.ResumeNewFileNotification();
                ResetExistingPhotoWarningOverlay();
                ResetPhotoError();
                // The previous player's event check is cancelled here, and its replacement token
                // is only created after the reset steps below.
                _selectedPlayerCts?.Cancel();
                CancelPreviewWork();
                _currentPreviewKey = null;
                ClearPreviewUi();
                // Setting the index can run OnCurrentPhotoLookIndexChanged, which may start a
                // preview or resume notifications on its own before the explicit check below.
                CurrentPhotoLookIndex = 0;
                NotifyQueuedPlayerUiStateChanged();

                var lookName = (CurrentPhotoLookName ?? string.Empty).Trim();

                // Hvis spilleren allerede har en foto med dette PhotoLook, så skal vi også forhåndsvise photo under initialisering
                if (value?.Photographed == true && !string.IsNullOrWhiteSpace(lookName) && value.HasPhotoLook(lookName))
                    StartPreviewLoad(value, lookName);

                // A fresh token source per selection lets the next selection change cancel this
                // player's event check.
                _selectedPlayerCts = new System.Threading.CancellationTokenSource();
                HandleEventCheckOnSelectedPlayerChanged(value, _selectedPlayerCts.Token);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so a failure while resetting state does not
                // escape the property setter.
                _logger.LogError(ex, "Error in OnSelectedPlayerChanged");
            }
        }

        /// <summary>
        /// All seven edit fields share one handler, so any edit re-evaluates the form state the
        /// same way.
        /// </summary>
        partial void OnEditRowNumberChanged(int value) => OnEditFieldChanged();
        partial void OnEditLastNameChanged(string value) => OnEditFieldChanged();
        partial void OnEditFirstNameChanged(string value) => OnEditFieldChanged();
        partial void OnEditAgeGroupChanged(string? value) => OnEditFieldChanged();
        partial void OnEditTeamChanged(string? value) => OnEditFieldChanged();
        partial void OnEditJerseyNumberChanged(string? value) => OnEditFieldChanged();
        partial void OnEditBarcodeChanged(string? value) => OnEditFieldChanged();

        #endregion

        #region Methods

        /// <summary>
        /// Null counts as empty, and surrounding spaces and case are ignored, so " Smith " equals
        /// "smith" and null equals "  ".
        /// </summary>
        internal static bool AreSameText(string? first, string? second)
            => string.Equals((first ?? string.Empty).Trim(), (second ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Row numbers are compared as trimmed, case-insensitive text, the same rule AreSameText
        /// uses, so "07" and "7" differ.
        /// </summary>
        internal static bool AreSameRowNumber(string? first, string? second)
            => string.Equals((first ?? string.Empty).Trim(), (second ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Uses the same trimmed, case-insensitive rule as AreSameText.
        /// </summary>
        internal static bool AreSameEditValue(string? first, string? second)
            => string.Equals((first ?? string.Empty).Trim(), (second ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

        #endregion
    }
}
