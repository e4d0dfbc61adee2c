/*
 * Handles the hot-folder monitoring switch and the main-event refresh button for the tether tab,
 * and holds static converters and an item template used for display. The switch handler acts only
 * when the switch differs from the view model's IsWatchingFiles and no binding is in progress. It
 * then starts watching, or stops it after a confirmation. On failure or cancellation it puts the
 * switch back through SetCheckedSilently.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DalveTro.ViewModels;
using DalveTro.Services;
using Serilog;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Threading.Tasks;

namespace DalveTro;

public partial class TetherPlayerTabView : UserControl
{
    private static readonly object PairStatusToBrush = new Converters.PairStatusToBrushConverter();

    private static readonly IValueConverter DataSourceModeDisplay = new Converters.DataSourceModeDisplayConverter();

    /// <summary>
    /// A Binding with no path binds to the item itself, so each item's text comes from
    /// DataSourceModeDisplay.
    /// </summary>
    private static readonly FuncDataTemplate<object> DataSourceModeItemTemplate =
        new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding { Converter = DataSourceModeDisplay }
        });

    private async void UseHotFolderMonitoring_Click(object? sender, RoutedEventArgs e)
    {
        if (_bindingInProgress) return;
        if (DataContext is not ViewModels.TetherViewModel vm) return;
        if (sender is not ToggleSwitch ts) return;
        // A change that comes from IsWatchingFiles (the view model) is not a user request.
        if (ts.IsChecked == vm.IsWatchingFiles) return;

        if (ts.IsChecked == true)
        {
            try { vm.StartWatching(); }
            catch (Exception)
            {
                // Starting failed, so the switch goes back to off to match the view model.
                SetCheckedSilently(false);
                await _messageBoxService.ShowError(
                    "Error", "Error starting file watch service for the folder:" + Environment.NewLine + vm.HotFolderPath);
            }
            return;
        }

        // Disabled while the confirmation is open, so the switch cannot be toggled again before
        // the answer arrives.
        ts.IsEnabled = false;
        try
        {
            var ans = await _messageBoxService.ShowConfirm("Hot folder monitoring",
                "Are you sure you want to stop hot folder monitoring?","Yes","Cancel");
            // Cancel keeps monitoring running, so the switch returns to on.
            if (!ans) { SetCheckedSilently(true); return; }
            vm.StopWatching();
        }
        catch (Exception)
        {
            SetCheckedSilently(true);
            await _messageBoxService.ShowError("Error", "Error stopping file watch service");
        }
        finally { ts.IsEnabled = true; }
    }

    private async Task RefreshMainEventPlayersAsync(ViewModels.TetherViewModel vm)
    {
        // The button is disabled for the whole reload, and finally re-enables it even after an
        // error.
        btnRefreshMainEventPlayers.IsEnabled = false;
        try
        {
            await vm.RefreshMainEventSourceDataCore();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error refreshing main event data");
            await _messageBoxService.ShowError("Error", "Error loading Main events.");
        }
        finally
        {
            btnRefreshMainEventPlayers.IsEnabled = true;
        }
    }
}
