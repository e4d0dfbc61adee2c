/*
 * Code-behind for a welcome screen that, once loaded, runs the view model's login command by
 * itself when a client id is already filled in, unless login was suppressed once or is already
 * done; clicking the link shows the login text and focuses the client id box.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using DalveTro.ViewModels;
using System;

namespace DalveTro;

public partial class WelcomeView : UserControl
{
    public WelcomeView()
    {
        InitializeComponent();
        // Hides eventUI only in the designer preview.
        if (Avalonia.Controls.Design.IsDesignMode)
        {
            eventUI.IsVisible = false;
        }

        textblockCopyRights.Text = $"© {DateTime.Now.Year} - All Rights Reserved";

        this.Loaded += WelcomePage_Loaded;
    }

    private async void WelcomePage_Loaded(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is WelcomeViewModel vm)
        {
            // If suppression of auto-login was requested, respect it once
            if (vm.SuppressAutoLoginOnLoaded)
            {
                // Clearing the flag makes the suppression cover this one load only.
                vm.SuppressAutoLoginOnLoaded = false; // reset after honoring
                return;
            }

            if (vm.IsLoggedIn)
                return;

            if (!string.IsNullOrWhiteSpace(vm.ClientId))
            {
                await vm.LoginCommand.ExecuteAsync(null);
            }
        }
    }

    private void HyperlinkButtonClicked(object? sender, RoutedEventArgs e)
    {
        if (this.DataContext is WelcomeViewModel vm)
        {
            vm.IsLoginTextVisible = true;

            // Set focus to the ClientIdTextBox
            ClientIdTextBox.Focus();
        }
    }
}
