/*
 * Code-behind for the tether player tab: it routes control events to a TetherViewModel and keeps
 * the controls in step with it. The first successful Loaded syncs the data-source combo, fetches
 * Main Events and starts file watching. Photographer entry marks the photographer valid and may
 * open the Drive picker, depending on the data-source mode. Data-source changes, CSV browsing and
 * the refresh button each load players from their own source, and the pairing buttons pair or
 * re-pair the station and show its flyout. Two instance flags mute input handlers while bindings
 * or the combo selection are being set from code.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Ursa.Controls;
using DalveTro.Enums;
using DalveTro.Models;
using DalveTro.ViewModels;
using DalveTro.Interfaces;
using AvaloniaApplication = Avalonia.Application;
using Serilog;

namespace DalveTro
{
    public partial class TetherPlayerTabView : UserControl
    {
        /// <summary>
        /// Static, so it is shared by every instance of this view: after one successful Loaded,
        /// later instances skip setup entirely.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// True from a DataContext change until the dispatcher runs the posted reset, so text and
        /// key events raised while bindings re-apply are not taken as user input.
        /// </summary>
        private bool _bindingInProgress = false;
        /// <summary>
        /// Set only while SyncDataSourceSelectionFromViewModel writes the combo selection, so
        /// ComboDataSource_SelectionChanged ignores that programmatic change.
        /// </summary>
        private bool _sourceSelectionInProgress = false;
        private readonly IMessageBoxService _messageBoxService;

        public TetherPlayerTabView()
        {
            InitializeComponent();

            this.Loaded += TetherPlayerTabView_Loaded;
            this.DataContextChanged += TetherPlayerTabView_DataContextChanged;

            // Resolved once at construction; the pairing handlers use it to report errors.
            _messageBoxService = ServiceHelper.GetRequiredService<IMessageBoxService>();

            textBoxPhotoGrapher.KeyDown += TextBoxPhotoGrapher_KeyDown;
            textBoxPhotoGrapher.TextChanged += TextBoxPhotoGrapher_TextChanged;
            textBoxJersey.KeyDown += TextBoxJersey_KeyDown;
            btnBrowseLocalCsv.Click += ButtonBrowseLocalCsv_Click;

            // Manual refresh of Main Event players.
            btnRefreshMainEventPlayers.Click += ButtonRefreshMainEventPlayers_Click;

            comboDataSource.SelectionChanged += ComboDataSource_SelectionChanged;
            toggleFileWatcher.IsCheckedChanged += UseHotFolderMonitoring_Click;
        }

        private void TextBoxJersey_KeyDown(object? sender, KeyEventArgs e)
        {
            if (_bindingInProgress) return;
            if (sender is not TextBox) return;

            if (e.Key == Key.Enter)
            {
                // CanExecute is checked first, so Enter is only marked handled, and focus only
                // moved, when a save actually runs.
                if (DataContext is TetherViewModel vm && vm.SaveSelectedPlayerChangesCommand.CanExecute(null))
                {
                    e.Handled = true;
                    vm.SaveSelectedPlayerChangesCommand.Execute(null);
                    // move focus off the text box
                    topHeader.Focus();
                }
            }
        }

        private void TetherPlayerTabView_DataContextChanged(object? sender, EventArgs e)
        {
            _bindingInProgress = true;
            // Posting queues the reset behind work already waiting on the UI thread, so the flag
            // stays true at least until the dispatcher reaches this callback.
            Dispatcher.UIThread.Post(() => _bindingInProgress = false);
        }

        private async void TetherPlayerTabView_Loaded(object? sender, RoutedEventArgs e)
        {
            // If DataContext is not yet a TetherViewModel when Loaded fires, nothing happens and
            // the flag stays false, so a later Loaded tries again.
            if (!_isInitialized && DataContext is TetherViewModel vm)
            {
                try
                {
                    // focus photographer field
                    Dispatcher.UIThread.Post(() => textBoxPhotoGrapher.Focus());

                    // Runs before the fetch so the combo shows the view model's mode; the guard
                    // flag keeps this from triggering the selection handler.
                    SyncDataSourceSelectionFromViewModel();
                    // If this throws, StartWatching is skipped and _isInitialized stays false, so
                    // the next Loaded retries the whole sequence.
                    await LoadMainEventsAsync(vm);
                    // The toggle follows IsWatchingFiles, which StartWatching sets.
                    vm.StartWatching();
                    // Set only after every step succeeded.
                    _isInitialized = true;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error starting watcher at Init.");
                }
            }
        }

        private void TextBoxPhotoGrapher_TextChanged(object? sender, TextChangedEventArgs e)
        {
            if (_bindingInProgress) return;
            if (sender is not TextBox textBox) return;
            if (DataContext is not TetherViewModel vm) return;

            if (string.IsNullOrEmpty(textBox.Text))
            {
                // Clearing the box withdraws validity, which later stops the combo handler from
                // opening the Drive picker.
                vm.IsValidPhotographer = false;
                return;
            }

            // Four or more characters count as a full entry: "Ann" changes nothing, while typing
            // the fourth letter, as in "Anna", moves focus and handles the entry. Each further
            // change at that length does the same.
            if (!string.IsNullOrEmpty(textBox.Text) && textBox.Text.Length >= 4)
            {
                topHeader.Focus();
                // Not awaited, so this handler returns while the Drive picker may still be open.
                HandlePhotographerEntry(vm);
            }
        }

        private void TextBoxPhotoGrapher_KeyDown(object? sender, KeyEventArgs e)
        {
            if (_bindingInProgress) return;
            if (sender is not TextBox textBox) return;

            if (e.Key == Key.Enter)
            {
                if (DataContext is not TetherViewModel vm) return;

                // Enter on an empty box does nothing and leaves the key event unhandled.
                if (!string.IsNullOrEmpty(textBox.Text))
                {
                    e.Handled = true;

                    topHeader.Focus();
                    HandlePhotographerEntry(vm);
                }
            }
        }

        /// <summary>
        /// Handle photographer entry based on current data source mode
        /// </summary>
        private async Task HandlePhotographerEntry(TetherViewModel vm)
        {
            if (vm == null) return;

            // Any entry that reaches here marks the photographer valid, regardless of the text's
            // content.
            vm.IsValidPhotographer = true;

            // Only Google Sheets acts at once, by opening the Drive picker. Local CSV waits for
            // the browse button.
            switch (vm.SelectedDataSourceMode)
            {
                case DataSourceMode.LocalCsv:
                    break;
                case DataSourceMode.GoogleSheets:
                    await vm.OpenDrivePicker();
                    break;
                case DataSourceMode.MainEvent:
                    // no additional action needed
                    break;
            }
        }

        private async void ComboDataSource_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (_bindingInProgress || _sourceSelectionInProgress)
                return;

            UpdateDataSourcePanels();

            if (DataContext is not TetherViewModel vm)
                return;

            switch (vm.SelectedDataSourceMode)
            {
                case DataSourceMode.LocalCsv:
                    break;
                case DataSourceMode.GoogleSheets:
                    // The picker opens here only if a photographer was already entered; otherwise,
                    // entering one later opens it through HandlePhotographerEntry.
                    if (vm.IsValidPhotographer)
                    {
                        await vm.OpenDrivePicker();
                    }
                    break;
                case DataSourceMode.MainEvent:
                    // The main-event list is loaded now; picking an event loads its players.
                    await RefreshMainEventPlayersAsync(vm);
                    break;
            }
        }

        /// <summary>
        /// Refresh players for the currently selected Main Event.
        /// </summary>
        private async void ButtonRefreshMainEventPlayers_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not TetherViewModel vm)
                return;

            // With no Main Event selected, the button reloads the list of Main Events.
            if (vm.SelectedMainEventSource == null)
            {
                await RefreshMainEventPlayersAsync(vm);
                return;
            }

            // With an event selected, only that event's players are reloaded.
            await vm.RefreshPlayersFromGFApi();
        }

        private async void ButtonBrowseLocalCsv_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not TetherViewModel vm)
                return;

            // StorageProvider comes from the top level, which is null while the view is not
            // attached to a window.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var patterns = new List<string> { "*.csv" };

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                Title = "Select  CSV file",
                FileTypeFilter = new List<FilePickerFileType>
                {
                    new FilePickerFileType("CSV Files")
                    {
                        Patterns = patterns
                    }
                }
            });

            // A cancelled picker gives no files, and nothing changes.
            if (files is null || files.Count == 0)
                return;

            var file = files[0];

            // TryGetLocalPath gives null for items without a file-system path. Such items, and
            // paths that no longer exist, are ignored.
            var filePath = file.TryGetLocalPath();
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath))
                return;

            // The path is assigned before the load call, which takes no arguments.
            vm.LocalCsvFile = filePath;

            await vm.GetPlayersFromLocalCsvFileAsync();
        }

        private void SetCheckedSilently(bool value)
        {
            // The handler is detached so this change does not start or stop the watcher; the
            // finally block reattaches it even if the set throws. SetCurrentValue keeps the
            // IsWatchingFiles binding.
            toggleFileWatcher.IsCheckedChanged -= UseHotFolderMonitoring_Click;
            try
            {
                // SetCurrentValue changes the checked state without replacing the binding.
                toggleFileWatcher.SetCurrentValue(ToggleButton.IsCheckedProperty, value);
            }
            finally
            {
                toggleFileWatcher.IsCheckedChanged += UseHotFolderMonitoring_Click;
            }
        }

        private void SyncDataSourceSelectionFromViewModel()
        {
            if (DataContext is not TetherViewModel vm)
                return;

            // The try/finally clears the flag even if setting SelectedItem throws, so the
            // selection handler is never left muted.
            _sourceSelectionInProgress = true;
            try
            {
                comboDataSource.SelectedItem = vm.SelectedDataSourceMode;
            }
            finally
            {
                _sourceSelectionInProgress = false;
            }
        }

        private DataSourceMode GetSelectedDataSource()
        {
            var selectedItem = comboDataSource.SelectedItem;

            // Falls back to LocalCsv when nothing is selected or the item is not a DataSourceMode.
            return selectedItem is DataSourceMode mode
                ? mode
                : DataSourceMode.LocalCsv;
        }

        private void UpdateDataSourcePanels()
        {
        }

        /// <summary>
        /// load Main Events before watching starts
        /// </summary>
        private async Task LoadMainEventsAsync(TetherViewModel vm)
        {
            Log.Debug("LoadMainEventsAsync started");

            // The fetch runs in Main Event mode or when IsAvailableMainEvent is true. Exceptions
            // are not caught here, so they reach the catch in the Loaded handler.
            if (vm.SelectedDataSourceMode == DataSourceMode.MainEvent || vm.IsAvailableMainEvent)
            {
                await vm.FetchMainEvents();
                Log.Information("Main Events fetched successfully");
            }
            else
            {
                Log.Debug("Skipping Main Event fetch - not in Main Event mode");
            }
        }

        private void ShowPairFlyout()
        {
            // Shows the flyout attached to btnPairStation.
            FlyoutBase.ShowAttachedFlyout(btnPairStation);
        }

        private void HidePairFlyout()
        {
            var flyoutFromControl = FlyoutBase.GetAttachedFlyout(btnPairStation);
            // With no flyout attached this is a no-op.
            flyoutFromControl?.Hide();
        }

        private async void PairStationButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not TetherViewModel vm)
                return;

            // If already paired, open the flyout
            if (vm.IsStationPaired)
            {
                ShowPairFlyout();
                return;
            }

            // Otherwise, attempt pairing flow
            if (!vm.IsStationPaired)
            {
                try
                {
                    // Prompt for a display name on pair only if it's empty
                    if (string.IsNullOrEmpty(vm.StationDisplayName))
                    {
                        // The name prompt appears only when the name is empty. Returning false
                        // aborts before any pairing call.
                        var saved = await vm.PromptForStationDisplayNameAsync();
                        if (!saved)
                            return; // user cancelled
                    }

                    await vm.PairStation();
                    // The view sets IsStationPaired itself, only after PairStation returns without
                    // throwing.
                    vm.IsStationPaired = true;

                    // After successful pairing, show the flyout with options
                    ShowPairFlyout();
                }
                catch (Exception ex)
                {
                    // Any failure in prompting or pairing leaves the station marked unpaired and
                    // shows the exception message.
                    vm.IsStationPaired = false;
                    await _messageBoxService.ShowError("Error", "Error pairing station: " + ex.Message);
                }
            }
        }

        private async void StationDisplayName_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not TetherViewModel vm)
                return;

            // close the flyout
            HidePairFlyout();

            try
            {
                // forceEdit opens the prompt even when a name is already set.
                var saved = await vm.PromptForStationDisplayNameAsync(forceEdit: true);
                if (!saved)
                    return; // user cancelled

                // Ensure re-pair reflects the updated display name
                if (vm.IsStationPaired)
                {
                    // Unpairing comes first, and the flag is cleared right away. If the following
                    // PairStation throws, the station is already shown as unpaired.
                    await vm.UnpairStation();
                    vm.IsStationPaired = false;
                }

                await vm.PairStation();
                vm.IsStationPaired = true;

                ShowPairFlyout();
            }
            catch (Exception ex)
            {
                // Failures in the prompt, unpair or pair all end here with the station marked
                // unpaired.
                vm.IsStationPaired = false;
                await _messageBoxService.ShowError("Error", "Error updating station name: " + ex.Message);
            }
        }

    }
}
