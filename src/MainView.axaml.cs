/*
 * Routes pointer releases on two panels: the settings panel clears the view model's nav menu
 * selection before navigating to settings, and the logout panel sends a LogoutMessage through the
 * messenger resolved at construction.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Messaging;
using DalveTro.Messages;
using DalveTro.ViewModels;

namespace DalveTro;

public partial class MainView : UserControl
{
    private readonly IMessenger _messenger;

    public MainView()
    {
        InitializeComponent();
        _messenger = ServiceHelper.GetRequiredService<IMessenger>();

        logoutPanel.PointerReleased += LogoutPanel_PointerReleased;
        settingPanel.PointerReleased += SettingPanel_PointerReleased;
    }

    private void SettingPanel_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        // Clicks that come while the DataContext is not a MainViewModel do nothing.
        if (DataContext is MainViewModel vm)
        {
            vm.SelectedNavMenuItem = null; // Deselect any nav menu item
            vm.NavigateCommand.Execute("SettingsViewModel");
        }
    }

    private void LogoutPanel_PointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        _messenger?.Send<LogoutMessage>();
    }
}
