/*
 * Code-behind for an on-site printing page that builds its tree, photo and print-job templates in
 * code, then wires keyboard, focus and pointer behaviour around them. Key presses tunnel through
 * the view first, so Ctrl+F, Ctrl+A and the digit keys are caught before any child control sees
 * them, unless a text box is taking input. Focus is saved when the overlay grid appears and
 * restored when it hides. Picking a folder updates both the view model and the stored settings
 * before the folder tree reloads.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DalveTro.Interfaces;
using DalveTro.ViewModels;
using Key = Avalonia.Input.Key;
using KeyModifiers = Avalonia.Input.KeyModifiers;
using TextBox = Avalonia.Controls.TextBox;

namespace DalveTro;

public partial class OnsitePrintingView : UserControl
{
    /// <summary>
    /// Resolved once in the constructor; the browse handler writes the chosen root folder to it so
    /// the choice persists.
    /// </summary>
    private readonly ISettingsService _settingsService;
    /// <summary>
    /// Holds whatever had focus when the overlay became visible, so focus can go back there when
    /// the overlay hides.
    /// </summary>
    private IInputElement _prevFocus;
    private CancellationTokenSource? _cts;
    private static bool isLoaded;

    public OnsitePrintingView()
    {
        InitializeComponent();
        _settingsService = ServiceHelper.GetRequiredService<ISettingsService>();
        if (Design.IsDesignMode)
        {
            childContentGrid.IsVisible = false;
        }

        // The folder nodes and the photo panel are built in code (OnsitePrintingView.FolderTree.axaml.cs).
        FolderTree.ItemTemplate = new FuncTreeDataTemplate<Models.FileSystemFolderNode>((_, _) => CreateFolderNodeContent(), node => node.Children);
        photoListBox.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)CreatePhotoItemsPanel());
        // The photo cells and the print list's cells are built in code (OnsitePrintingView.cs,
        // OnsitePrintingView.PrintFileRow.axaml.cs); they bind through their data context.
        photoListBox.ItemTemplate = new FuncDataTemplate<PrintPhoto>((_, _) => (Control)CellBuilders.PhotoCell(null!));
        ((DataGridTemplateColumn)datagridJobs.Columns[0]).CellTemplate = new FuncDataTemplate<PrintJob>((_, _) => (Control)CellBuilders.PackageThumbnailTile(null!));
        // Stored as a resource rather than a column template, so anything that looks up this key
        // gets the code-built package lines.
        Resources["PackageLinesTemplate"] = new FuncDataTemplate<PrintJob>((_, _) => (Control)CellBuilders.PackageLines(null!));
        ((DataGridTemplateColumn)datagridJobs.Columns[2]).CellTemplate = new FuncDataTemplate<PrintJob>((_, _) => BuildDeleteButton());

        Loaded += OnsitePrintingView_Loaded;
        // Tunnel routing with handledEventsToo lets the view see every key press before child
        // controls, even presses a child later marks handled.
        AddHandler(KeyDownEvent, OnsitePrintingView_KeyDown, RoutingStrategies.Tunnel, true);

        // Bubble routing with handledEventsToo catches clicks from every button in the view,
        // including clicks the button has already handled.
        AddHandler(Avalonia.Controls.Button.ClickEvent, OnAnyButtonClick, RoutingStrategies.Bubble, true);

        if (this.FindControl<Grid>("childContentGrid") is { } overlay)
        {
            overlay.PropertyChanged += OverlayOnPropertyChanged;
        }
    }

    private void OnAnyButtonClick(object? sender, RoutedEventArgs e)
    {
        // Posted at Input priority so focus moves back to the view only after the click has
        // finished processing, taking it off the clicked button.
        Dispatcher.UIThread.Post(() => Focus(), DispatcherPriority.Input);
    }

    private void OverlayOnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.IsVisibleProperty)
        {
            bool isVisible = e.GetNewValue<bool>();
            var fm = TopLevel.GetTopLevel(this)?.FocusManager;
            if (isVisible)
            {
                // Captured at the moment the overlay shows, before anything inside it takes focus.
                _prevFocus = fm?.GetFocusedElement();
            }
            else
            {
                _prevFocus?.Focus();
                _prevFocus = null;
            }
        }
    }

    private void OnsitePrintingView_KeyDown(object? sender, KeyEventArgs e)
    {
        // Modifiers are compared for equality, so Ctrl+Shift+F does not match and falls through.
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.F)
        {
            textBoxSearch.Focus();
            e.Handled = true;
            return;
        }
        if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.A)
        {
            photoListBox.SelectAll();
            e.Handled = true;
            return;
        }

        // Digit shortcuts fire only with no modifiers held, so Shift+1 or Ctrl+1 is left alone.
        if (e.KeyModifiers == KeyModifiers.None)
        {
            if (DataContext is OnSitePrintingViewModel vm)
            {
                // Returns without setting Handled, so the digit still reaches the focused editable
                // text box.
                if (IsInTypingContext())
                {
                    return;
                }


                // For example, D3 or NumPad3 maps to "3", which is passed to NumberKeyCommand; 0,
                // 7, 8 and 9 map to null and the key stays unhandled.
                string? desiredQty = e.Key switch
                {
                    Key.D1 or Key.NumPad1 => "1",
                    Key.D2 or Key.NumPad2 => "2",
                    Key.D3 or Key.NumPad3 => "3",
                    Key.D4 or Key.NumPad4 => "4",
                    Key.D5 or Key.NumPad5 => "5",
                    Key.D6 or Key.NumPad6 => "6",
                    _ => null
                };

                if (desiredQty != null)
                {
                    vm.NumberKeyCommand.Execute(desiredQty);
                    e.Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// Reports whether an editable TextBox has focus, either directly or through a part inside its
    /// template; read-only boxes do not count.
    /// </summary>
    private bool IsInTypingContext()
    {
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement();

        // 1) Direct TextBox focus (covers read-only -> not typing)
        if (focused is TextBox tb && !tb.IsReadOnly)
        return true;

        // 2) Find enclosing TextBox if focus is inside its template parts
        if (focused is Visual v)
        {
            // The true argument includes the focused visual itself in the search, as well as its
            // ancestors.
            var owner = v.FindAncestorOfType<TextBox>(true);
            if (owner is { IsReadOnly: false })
                return true;
        }
        return false;
    }

    private void OnsitePrintingView_Loaded(object? sender, RoutedEventArgs e)
    {
        if (Design.IsDesignMode)
            return;
        // Restores the saved root folder the first time the page shows.
        InitializeOnFocus();
    }

    private async void ButtonBrowse_Click(object? sender, RoutedEventArgs e)
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel is null)
            return;

        var folderPicker = topLevel.StorageProvider;
        var result = await folderPicker.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Select a Folder",
            AllowMultiple = false
        });

        if (result is null || result.Count == 0)
        {
            return;
        }

        // TryGetLocalPath gives no path for items that are not on the local file system, and those
        // end the handler here.
        var selectedFolderUri = result[0].TryGetLocalPath();
        if (String.IsNullOrEmpty(selectedFolderUri) || !Directory.Exists(selectedFolderUri))
            return;

        if (DataContext is OnSitePrintingViewModel vm)
        {
            // Both the view model and the settings get the new root before the tree reloads, so
            // the reload reads the new folder.
            vm.RootFolder = selectedFolderUri;
            _settingsService.OnSitePrintingRootFolder = selectedFolderUri;
            await vm.LoadFolderTreeData();
        }
    }

    private void PhotoListBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ListBox listBox)
            return;

        var point = e.GetPosition(listBox);
        // The hit test returns the deepest visual under the pointer, which can be a child element
        // inside an item.
        var hit = listBox.InputHitTest(point) as Visual;

        // Ascend until we either find a ListBoxItem (user clicked an item)
        // or reach the ListBox itself (meaning user clicked empty space).
        var item = hit?.FindAncestorOfType<ListBoxItem>(true);

        if (item == null)
        {
            // User clicked on empty space -> clear current selection
            listBox.SelectedItems?.Clear();
        }
    }

    private void OnSizeRadioButtonChecked(object? sender, RoutedEventArgs? e)
    {
        if (sender is RadioButton rb)
        {
            // Each RadioButton's Tag holds the new size as a number string
            if (rb.Tag is string s && double.TryParse(s, out double newSize))
            {
                // Replacing the resource value updates every dynamic reference to it; for example,
                // a Tag of "150" sets the width to 150.0.
                Resources["PhotoBorderWidth"] = newSize;
            }
        }
    }
}
