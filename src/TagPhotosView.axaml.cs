using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input; // Needed for AsyncRelayCommand
using DalveTro.ViewModels;
using System;

namespace DalveTro
{
    public partial class TagPhotosView : UserControl
    {
        public TagPhotosView()
        {
            InitializeComponent();
            this.Loaded += TagPhotosView_Loaded;
            this.Unloaded += TagPhotosView_Unloaded;
        }

        private async void TagPhotosView_Loaded(object? sender, RoutedEventArgs e)
        {
            // Images load only if the DataContext is already a TagPhotosViewModel when the view
            // loads; setting it later does not start a load.
            if (DataContext is TagPhotosViewModel vm)
            {
                // Loaded fires again each time the view is re-attached, which starts a new load.
                await vm.LoadImagesCommand.ExecuteAsync(null);
            }
        }

        private void TagPhotosView_Unloaded(object? sender, RoutedEventArgs e)
        {
            if (DataContext is TagPhotosViewModel vm)
            {
                // Cancel any in-flight image loading when view is closed (e.g. via back button during loading)
                vm.LoadImagesCommand.Cancel();
            }
        }

        private void PhotoListBox_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (sender is not ListBox listBox) return;

            // Hit-test the click point
            var point = e.GetPosition(listBox);
            // If nothing is under the pointer, the hit is null and counts as empty space.
            var hit = listBox.InputHitTest(point) as Visual;

            // Walk up visual tree: if we DIDN'T hit a ListBoxItem, we clicked empty space
            var found = hit?.FindAncestorOfType<ListBoxItem>(true);
            // The search includes the hit element itself, so a hit on the ListBoxItem counts as an
            // item.
            if (found == null)
            {
                listBox.SelectedItems?.Clear();
            }
        }
    }
}
