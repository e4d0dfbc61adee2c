/*
 * Manages the on-site printing view's folder tree. The first focus runs a one-time async
 * view-model initialization. Picking a folder cancels any photo load still running, records the
 * folder on the view model and starts loading its photos under a new cancellation token. Empty or
 * invalid selections clear the selected folder and its thumbnails. Helper factories build the
 * folder-row converters, the row content (which looks up those converters by resource key) and the
 * wrapping photo panel.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;
using Avalonia.Collections;
using DalveTro.Converters;
using DalveTro.Models;
using Projektanker.Icons.Avalonia;
using System;
using System.IO;
using System.Threading;
using System.Linq;

namespace DalveTro
{
    public partial class OnsitePrintingView : UserControl
    {
        public async void InitializeOnFocus()
        {
            this.Focus();
            // isLoaded is set only after InitializeAsync finishes, so a second focus during that
            // await starts initialization again. When the page is not allowed or the DataContext
            // is another type, the flag stays false and a later focus retries.
            if (!isLoaded && Global.IsOnSitePrintingPageAllowed && this.DataContext is ViewModels.OnSitePrintingViewModel viewModel)
            {
                await viewModel.InitializeAsync();
                isLoaded = true;
            }
        }

        private async void FileSystemControl_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // Get the ViewModel
            if (this.DataContext is not ViewModels.OnSitePrintingViewModel viewModel)
                return;

            // Get the selected item
            if (e.AddedItems == null || e.AddedItems.Count == 0)
            {
                // Clear selection when nothing is selected
                viewModel.SelectedFolderNode = null;
                viewModel.ClearLoadedThumbnails();
                return;
            }

            // When several items are added at once, only the first is considered.
            var selectedItem = e.AddedItems[0];

            // Check if it's a folder node
            if (selectedItem is not FileSystemFolderNode folderNode)
                return;

            // Set the event as handled to prevent the TreeView from interfering
            e.Handled = true;

            // Validate the folder path and existence before processing
            if (string.IsNullOrWhiteSpace(folderNode.FullPath) || !System.IO.Directory.Exists(folderNode.FullPath))
            {
                // Clear selection when folder is invalid
                viewModel.SelectedFolderNode = null;
                viewModel.ClearLoadedThumbnails();
                return;
            }

            // Cancel any previous loading operation and create a new token source for this new folder
            var previousCts = _cts;
            previousCts?.Cancel();
            _cts = new CancellationTokenSource();
            
            // Set the new folder node
            viewModel.SelectedFolderNode = folderNode;

            // This is an async void handler with no caller to observe exceptions. Cancellation
            // caused by a newer selection is swallowed, and any other failure is logged with the
            // folder path.
            try
            {
                // Load photos from the new folder
                await viewModel.LoadPhotosFromFolder(_cts.Token);
            }
            catch (OperationCanceledException) { }
            catch (System.Exception ex)
            {
                Serilog.Log.Error(ex, "Error loading photos from folder: {FolderPath}", folderNode.FullPath);
            }
            finally
            {
                // Dispose the previous cancellation source
                try
                {
                    // Disposal waits until the earlier load has already received its cancellation
                    // request, and any error from disposing is ignored.
                    previousCts?.Dispose();
                }
                catch
                {
                }
            }
        }

        private static object CreateExpandFolderIconConverter()
        {
            // IsExpanded selects the icon: true gives the open-folder glyph, false gives the
            // closed one.
            return new BoolToObjectConverter
            {
                TrueObject = "fas fa-folder-open",
                FalseObject = "fas fa-folder",
            };
        }

        private static object CreateExpandFolderColorConverter()
        {
            // IsExpanded selects between the two foreground colour strings in the same way.
            return new BoolToObjectConverter
            {
                TrueObject = "#de9d31",
                FalseObject = "#fecc5a",
            };
        }

        private Control CreateFolderNodeContent()
        {
            // A fully transparent (alpha zero) background, rather than none, makes the whole row
            // hit-testable, including the gap between icon and text.
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                Spacing = 5,
            };

            var folderIcon = new Icon
            {
                FontSize = 20,
                Height = 24,
                Width = 24,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // These bindings resolve against the row's DataContext, which is expected to expose
            // IsExpanded and Name. If a resource key is missing, the as-cast yields null and the
            // binding runs without a converter.
            folderIcon.Bind(Icon.ValueProperty, new Binding("IsExpanded")
            {
                Converter = this.FindResource("ExpandFolderIcon") as IValueConverter,
            });
            folderIcon.Bind(TemplatedControl.ForegroundProperty, new Binding("IsExpanded")
            {
                Converter = this.FindResource("ExpandFolderColor") as IValueConverter,
            });
            panel.Children.Add(folderIcon);

            var folderName = new TextBlock
            {
                FontSize = 14,
                VerticalAlignment = VerticalAlignment.Center,
            };
            folderName.Bind(TextBlock.TextProperty, new Binding("Name"));
            panel.Children.Add(folderName);

            return panel;
        }

        private static Control CreatePhotoItemsPanel()
        {
            var panel = new WrapPanel();
            // Template priority makes these act as template defaults, so styles or local values
            // can still override them.
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(WrapPanel.ItemSpacingProperty, 5d, BindingPriority.Template);
            return panel;
        }
    }
}
