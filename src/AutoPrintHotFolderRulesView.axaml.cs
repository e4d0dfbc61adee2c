/*
 * Fills a hot-folder rule's path from a folder picker: the clicked button's data context
 * identifies the rule card, and only an existing local folder is written back to it.
 */
using System;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using DalveTro.ViewModels;

namespace DalveTro;

public partial class AutoPrintHotFolderRulesView : UserControl
{
    public AutoPrintHotFolderRulesView()
    {
        InitializeComponent();
    }

    private async void ButtonBrowseHotFolderRule_Click(object? sender, RoutedEventArgs e)
    {
        // Buttons not bound to a rule card are ignored.
        if (sender is not Button { DataContext: HotFolderRuleCardItem item })
            return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
            return;

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select Hot Folder",
            AllowMultiple = false
        });

        if (folders is null || folders.Count == 0)
            return;

        // Picks without a local path, or folders missing by now, leave the rule unchanged.
        var path = folders[0].TryGetLocalPath();
        if (string.IsNullOrEmpty(path) || !System.IO.Directory.Exists(path))
            return;

        item.HotFolderPath = path;
    }
}
