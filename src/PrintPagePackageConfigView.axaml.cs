/*
 * An Avalonia control that exposes two bindable commands, for refreshing printers and for print
 * settings, and has three click handlers that fill text boxes with paths picked through the
 * platform storage provider. Each handler finds the hosting top level, opens a single-selection
 * picker and writes the chosen local path into its text box only if that path names an existing
 * folder or file. A cancel or an unusable pick leaves the text as it was.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;

namespace DalveTro
{
    public partial class PrintPagePackageConfigView : UserControl
    {
        /// <summary>
        /// Registered as a styled property so a parent can set the command by binding or style;
        /// null means no command is bound.
        /// </summary>
        public static readonly StyledProperty<ICommand?> RefreshPrintersCommandProperty =
            AvaloniaProperty.Register<PrintPagePackageConfigView, ICommand?>(nameof(RefreshPrintersCommand));
        public ICommand? RefreshPrintersCommand
        {
            get => GetValue(RefreshPrintersCommandProperty);
            set => SetValue(RefreshPrintersCommandProperty, value);
        }

        /// <summary>
        /// Follows the same styled-property pattern as the refresh command, with its own property
        /// key.
        /// </summary>
        public static readonly StyledProperty<ICommand?> PrintSettingsCommandProperty =
            AvaloniaProperty.Register<PrintPagePackageConfigView, ICommand?>(nameof(PrintSettingsCommand));
        public ICommand? PrintSettingsCommand
        {
            get => GetValue(PrintSettingsCommandProperty);
            set => SetValue(PrintSettingsCommandProperty, value);
        }

        public PrintPagePackageConfigView()
        {
            // Loads the XAML, which creates the named text boxes that the click handlers write to.
            InitializeComponent();
        }

        // --- Browse methods ---

        private async void DestBrowseButton_Click(object? sender, RoutedEventArgs e)
        {
            // A control not yet attached to a window has no top level and so no storage provider,
            // and the handler then does nothing.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var folder = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Select Destination Folder",
                AllowMultiple = false
            });

            // An empty or null result means the picker was closed without a choice.
            if (folder == null || folder.Count == 0) return;

            // TryGetLocalPath gives null for items without a file-system path, and such picks are
            // dropped just like folders that no longer exist.
            var folderPath = folder[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(folderPath) || !Directory.Exists(folderPath)) return;

            textBoxDestination.Text = folderPath;
        }

        private async void GraphicsBrowseButton_Click(object? sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            // The picker offers only files matching *.png.
            var patterns = new List<string> { "*.png" };

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                Title = "Select graphics file",
                FileTypeFilter = new[]
               {
                    new FilePickerFileType("Png Files")
                    {
                        Patterns = patterns
                    }
                }
            });

            if (files == null || files.Count == 0) return;

            var filePath = files[0].TryGetLocalPath();
            // The file must still exist; otherwise the text box keeps its earlier text.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;

            txtBoxGraphicsFile.Text = filePath;
        }
        private async void WaterMarkBrowseButton_Click(object? sender, RoutedEventArgs e)
        {
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel == null) return;

            var patterns = new List<string> { "*.png" };

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                AllowMultiple = false,
                Title = "Select watermark file",
                FileTypeFilter = new[]
               {
                    new FilePickerFileType("Png Files")
                    {
                        Patterns = patterns
                    }
                }
            });

            if (files == null || files.Count == 0) return;

            var filePath = files[0].TryGetLocalPath();
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return;

            // The steps match the graphics handler, and only the watermark text box is set.
            textBoxWatermark.Text = filePath;
        }
    }
}
