/*
 * Code-behind for an Avalonia control that asks its view model to load the available printers once
 * the control is loaded, and lets the user export or import packages as a CSV file. Each button
 * handler needs the DataContext to be an OnsitePrintingSettingsViewModel and a top-level window.
 * It then shows a storage picker and passes the chosen file's local path to the view model. If any
 * of these is missing, the handler returns without doing anything.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using DalveTro.ViewModels;

namespace DalveTro
{
    public partial class OnSitePrintingSettingsView : UserControl
    {
        public OnSitePrintingSettingsView()
        {
            InitializeComponent();
            // Printers are fetched on Loaded rather than in the constructor, so the load runs each
            // time the control is attached to a window.
            Loaded += OnLoaded;
        }

        private async void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Load printers asynchronously when the view is loaded
            if (DataContext is OnsitePrintingSettingsViewModel vm)
            {
                await vm.LoadAvailablePrintersAsync();
            }
        }

        private async void Export_Button_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not OnsitePrintingSettingsViewModel viewModel)
                return;

            // GetTopLevel returns null while the control is not in a visual tree, and the file
            // pickers come from the top level.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;

            var sp = topLevel.StorageProvider;

            var file = await sp.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Export Packages",
                SuggestedFileName = "OnsitePrintingPackages.csv",
                DefaultExtension = "csv",
                FileTypeChoices = new[]
                {
                    new FilePickerFileType("CSV file")
                    {
                        Patterns = new[] { "*.csv" }
                    }
                }
            });

            // A null file means the user cancelled the save dialog.
            if (file is null)
                return;

            // TryGetLocalPath gives null for items that have no local file-system path, and then
            // nothing is exported.
            var fullName = file.TryGetLocalPath();

            if (!string.IsNullOrWhiteSpace(fullName))
                await viewModel.Export(fullName);
        }

        private async void Import_Button_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not OnsitePrintingSettingsViewModel viewModel)
                return;

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel is null)
                return;

            var sp = topLevel.StorageProvider;

            var files = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Import Packages",
                AllowMultiple = false,
                FileTypeFilter = new[]
                {
                    new FilePickerFileType("CSV file")
                    {
                        Patterns = new[] { "*.csv" }
                    }
                }
            });

            // A cancelled dialog yields no files; with AllowMultiple off, only the first entry is
            // used.
            if (files is null || files.Count == 0)
                return;

            var fullName = files[0].TryGetLocalPath();

            if (!string.IsNullOrWhiteSpace(fullName))
                await viewModel.Import(fullName);
        }
    }
}
