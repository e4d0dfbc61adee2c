/*
 * Code-behind for a settings tab that wires three browse buttons to handlers that let the user
 * choose one folder each. Each handler follows the same path: it needs a TetherViewModel as
 * DataContext and an attached top-level window, opens a single-selection folder picker, and turns
 * the choice into a local path. Only paths of existing directories are written to the view model.
 * The sorted-destination handler does not simply overwrite its property; it passes the current
 * value and the new root through a helper.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DalveTro.ViewModels;
using DalveTro.Helpers;

namespace DalveTro
{
    public partial class TetherSettingsTabView : UserControl
    {
        public TetherSettingsTabView()
        {
            InitializeComponent();
            // Handlers are attached after InitializeComponent, because the named buttons exist
            // only once the markup has loaded.
            btnBrowseHotFolder.Click += ButtonBrowseHotFolder_Click;
            btnBrowseSortedDest.Click += ButtonBrowseSortedDest_Click;
            btnBrowseFlatDest.Click += ButtonBrowseFlatDest_Click;
        }

        private async void ButtonBrowseFlatDest_Click(object? sender, RoutedEventArgs e)
        {
            // This check comes before the picker opens, so a missing or wrong DataContext means no
            // dialog appears at all.
            if (DataContext is not TetherViewModel vm) return;
            var topLevel = TopLevel.GetTopLevel(this);
            // A control that is not attached to a window has no top level, and so no storage
            // provider to open the picker.
            if (topLevel == null) return;
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Flat Destination Folder",
                AllowMultiple = false
            });
            // Cancelling the dialog yields no folders, and the existing setting stays unchanged.
            if (folders == null || folders.Count == 0) return;
            // TryGetLocalPath returns null for locations without a file-system path, which the
            // next check rejects.
            var path = folders[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
            vm.FlattenedDestinationPath = path;
        }

        private async void ButtonBrowseSortedDest_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not TetherViewModel vm) return;

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Sorted Destination Folder",
                AllowMultiple = false
            });
            if (folders == null || folders.Count == 0) return;

            var newRoot = folders[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(newRoot) || !Directory.Exists(newRoot)) return;

            // The old value goes in together with the new root, so whatever the helper keeps from
            // the previous path is carried over.
            vm.SortedDestinationPath = DirectoryHelper.RebaseSortedKeepPlaceholders(vm.SortedDestinationPath, newRoot);
        }

        private async void ButtonBrowseHotFolder_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not TetherViewModel vm) return;
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;
            var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Hot Folder",
                AllowMultiple = false
            });
            if (folders == null || folders.Count == 0) return;
            var path = folders[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return;
            vm.HotFolderPath = path;
        }
    }
}
