/*
 * Code-behind for an Avalonia user control that hides a grid in the designer, starts its view
 * model's asynchronous initialization once the control has loaded, and opens an autocomplete
 * dropdown when a button is clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System;
using System.IO.Compression;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Controls.Documents;
using Ursa.Controls;
using Avalonia.Interactivity;

namespace DalveTro
{
    public partial class AutoPrintView : UserControl
    {

        public AutoPrintView()
        {
            InitializeComponent();

            if (Design.IsDesignMode)
            {
                childContentGrid.IsVisible = false;
            }
          
            // Initialization waits for Loaded instead of running in the constructor, where the
            // DataContext may not yet be assigned.
            this.Loaded += OnLoaded;
          
        }
        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {

            // Nothing happens unless the DataContext is an AutoPrintViewModel and the global flag
            // allows the page.
            if (DataContext is DalveTro.ViewModels.AutoPrintViewModel viewModel && Global.IsAutoPrintPageAllowed)
            {
                await viewModel.InitializeAsync(false);
            }

        }
        private void MainEventsAddButton_Click(object? sender, RoutedEventArgs e)
        {
            // Opening the dropdown and then focusing the box lets the user pick or type right
            // away.
            MainEventsMultiAutoCompleteBox.IsDropDownOpen = true;
            MainEventsMultiAutoCompleteBox.Focus();            
        }
    }
}
