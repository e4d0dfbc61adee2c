/*
 * Code-behind for a photo-processing page that moves keyboard focus between its input fields,
 * accepts dropped or picked folders and images, and opens a tagging child view for each team, all
 * through the ProcessPhotosViewModel found in DataContext. On load it shows or hides the
 * photographer and ingestor inputs depending on Global.AppType and posts focus to the first field
 * to fill. Four or more digits in the photographer box move focus to the event-code box, and
 * crossing four characters there moves focus to the ingestor box. Dropped and browsed paths are
 * split into folders and image files and passed to the view model's add methods. A messenger
 * registration lets other code ask for focus on the photographer or event box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using DalveTro.Extensions;
using DalveTro.Utility;
using DalveTro.Helpers;
using DalveTro.ImageProcessing;
using DalveTro.Interfaces;
using DalveTro.Messages;
using DalveTro.ViewModels;
using System;
using System.IO;
using System.Linq;

namespace DalveTro
{
    public partial class ProcessPhotosView : UserControl
    {
        /// <summary>
        /// Resolved once in the constructor and used only to register for TextBoxFocusMessage.
        /// </summary>
        private readonly IMessenger _messenger;
        /// <summary>
        /// Baseline text of the event box. It is set on GotFocus and replaced after each
        /// TextChanged or DropDownClosed, so ShouldAdvance sees the change from one event to the
        /// next rather than from the start.
        /// </summary>
        private string _prevEventText;

        public ProcessPhotosView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // The drag handlers below are added with AddHandler on the bubble route, so drops on
            // the grid's child cells still reach them.
            DragDrop.SetAllowDrop(dataGridFolders, true);
            txtPhotoGrapher.TextChanged += OnPhotographerTextChanged;

            // The event box's TextChanged and DropDownClosed handlers are attached on GotFocus and
            // removed on LostFocus or detach, so focus advancing only reacts while the box is
            // focused.
            autoCompleteEvent.GotFocus += AutoCompleteEvent_GotFocus;
            autoCompleteEvent.LostFocus += AutoCompleteEvent_LostFocus;
            autoCompleteEvent.DetachedFromVisualTree += AutoCompleteEvent_DetachedFromVisualTree;

            txtIngestor.KeyDown += TextBoxIngestor_KeyDown;

            dataGridFolders.AddHandler(DragDrop.DragOverEvent, DataGrid_OnDragOver, RoutingStrategies.Bubble);
            dataGridFolders.AddHandler(DragDrop.DropEvent, DataGrid_OnDrop, RoutingStrategies.Bubble);

            _messenger = ServiceHelper.GetRequiredService<IMessenger>();
            _messenger.Register<TextBoxFocusMessage>(this, OnTextBoxFocusMessageRecieved);

            labelTeam1.PointerEntered += LabelTeam_PointerEntered;
            labelTeam1.PointerExited += LabelTeam_PointerExited;
            labelTeam2.PointerEntered += LabelTeam_PointerEntered;
            labelTeam2.PointerExited += LabelTeam_PointerExited;
            labelTeam1.PointerReleased += LabelTeam_PointerReleased;
            labelTeam2.PointerReleased += LabelTeam_PointerReleased;
            // In the designer there is no view model, so the child content area is hidden.
            if (Design.IsDesignMode)
                childContentGrid.IsVisible = false;
        }


        /// <summary>
        /// Does nothing unless DataContext is the expected view model.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is ProcessPhotosViewModel viewmodel)
            {
                viewmodel.IsPageVisible = true;
                viewmodel.OnAppearing();
                // For Brandup the photographer number is fixed to "1000". The ingestor initials
                // are the first two characters of TenantInitials when it has at least two, so
                // "ABC" gives "AB" and "A" or empty gives an empty string.
                if (Global.AppType == Enums.ZALDEVIAAppType.Brandup)
                {
                    panelPhotographer.IsVisible = false;
                    txtPhotoGrapher.IsVisible = false;
                    viewmodel.PhotoGrapherNo = "1000";

                    txtIngestor.IsVisible = false;
                    panelTextIngestor.IsVisible = false;
                    viewmodel.IngestorInitials = !string.IsNullOrEmpty(Global.TenantInitials) && Global.TenantInitials.Length >= 2 ? Global.TenantInitials.Substring(0, Math.Min(2, Global.TenantInitials.Length)) : string.Empty;

                    // Focus is posted at Input priority rather than set here, so it runs after the
                    // current load pass has finished.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        FocusEventCode();
                    }, Avalonia.Threading.DispatcherPriority.Input);
                }
                else
                {
                    panelPhotographer.IsVisible = true;
                    txtPhotoGrapher.IsVisible = true;

                    txtIngestor.IsVisible = true;
                    panelTextIngestor.IsVisible = true;

                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        txtPhotoGrapher.Focus(Avalonia.Input.NavigationMethod.Unspecified, KeyModifiers.None);
                    }, Avalonia.Threading.DispatcherPriority.Input);
                }
            }
        }

        /// <summary>
        /// Focuses the inner TextBox of the AutoCompleteBox. If the template has no TextBox yet,
        /// nothing is focused.
        /// </summary>
        private void FocusAutoComplete(AutoCompleteBox ac)
        {
            // find the inner TextBox (template part)
            if (ac.FindDescendantOfType<TextBox>() is { } tb)
                tb.Focus();
        }

        /// <summary>
        /// Mirrors OnLoaded by clearing IsPageVisible and calling OnDisAppearing.
        /// </summary>
        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            if (this.DataContext is ProcessPhotosViewModel viewmodel)
            {
                viewmodel.IsPageVisible = false;
                viewmodel.OnDisAppearing();
            }
        }

        /// <summary>
        /// An async void event handler. Folders are awaited before files, and each add finishes
        /// before the next starts.
        /// </summary>
        private async void DataGrid_OnDrop(object? sender, DragEventArgs e)
        {
            if (!e.Data.Contains(DataFormats.Files))
            {
                return;
            }

            var items = e.Data.GetFiles(); // folders AND files
            if (items is null)
            {
                return;
            }

            // Collect
            System.Collections.Generic.List<string> folderPaths = new();
            System.Collections.Generic.List<string> filePaths = new();

            foreach (var it in items)
            {
                // Items with no local path resolve to null or blank and are skipped.
                var p = it.TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(p))
                    continue;

                // Paths that are neither a folder nor an image file are silently dropped.
                if (PathHelper.GetPathType(p) == PathType.Folder)
                {
                    folderPaths.Add(p);
                }
                else if (PathHelper.GetPathType(p) == PathType.ImageFile)
                {
                    filePaths.Add(p);
                }
            }

            if (DataContext is ProcessPhotosViewModel vm)
            {
                if (folderPaths.Count > 0)
                {
                    await vm.AddFolders(folderPaths);
                }
                if (filePaths.Count > 0)
                {
                    await vm.AddFiles(filePaths);
                }
            }
            
        }

        private void DataGrid_OnDragOver(object? sender, DragEventArgs e)
        {
            // Copy is offered only when the drag carries files. Marking the event handled stops it
            // bubbling further.
            e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void LabelTeam_PointerEntered(object? sender, PointerEventArgs e)
        {
            if (sender is Label label)
            {
                // The hover styling applies only when AI tagging is enabled for the client. The
                // tooltip is added only when nothing has been added yet.
                if (this.DataContext is ProcessPhotosViewModel viewmodel && viewmodel.IsAiTaggingEnabledClient)
                {
                    label.Cursor = new Avalonia.Input.Cursor(StandardCursorType.Hand);
                    label.Foreground = Brushes.Green; 
                    if (viewmodel.FilesAndFolderCollection.Count == 0)
                    {
                        ToolTip.SetTip(label, "Add folders or photos first before Ai tagging");
                    }
                }
            }
        }

        private void LabelTeam_PointerExited(object? sender, PointerEventArgs e)
        {
            if (sender is Label label)
            {
                // ClearValue removes the local values set on hover so the style defaults return.
                // It runs even if hover changed nothing.
                label.ClearValue(Label.ForegroundProperty);
                label.Cursor = Avalonia.Input.Cursor.Default;
                label.ClearValue(ToolTip.TipProperty);
            }
        }

        private void LabelTeam_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (sender is Label label)
            {
                var vm = this.DataContext as ProcessPhotosViewModel;
                if (vm == null)
                {
                    return;
                }

                // Clicking needs a view model and at least one added item, but it does not check
                // IsAiTaggingEnabledClient.
                if (vm.FilesAndFolderCollection == null || vm.FilesAndFolderCollection.Count() == 0)
                {
                    // Early return, can't tag photos if no photos exist
                    return;
                }

                // The team is chosen by reference comparison, so any label other than labelTeam1
                // maps to team 2.
                bool isLabel1 = label == labelTeam1;
                string teamName = isLabel1 ? vm.TeamName1 : vm.TeamName2;
                var teamPhotos = isLabel1 ? vm.Team1ReferencePhotos : vm.Team2ReferencePhotos;
                var allPhotoPaths = vm.GetAllPhotos();
                // The child receives a copy of the team's reference photos (ToList) and all photo
                // paths, so nothing changes in teamPhotos until the close callback runs.
                TagPhotosViewModel tagPhotosViewModel = new TagPhotosViewModel(teamName, teamPhotos.ToList(), allPhotoPaths, ServiceHelper.GetRequiredService<SkiaSharpConverter>(), ServiceHelper.GetRequiredService<IMessageBoxService>(), ServiceHelper.GetRequiredService<IMessenger>(), ServiceHelper.GetService<ISystemThumbnailService>());
                 // Runs on both submit and cancel. Only a non-cancelled close replaces the team's
                 // references with the selected paths, and both cases close the child page.
                 tagPhotosViewModel.CloseRequested += () =>
                {
                    // Submit hands the two picked photos back as the team's references.
                    if (!tagPhotosViewModel.IsCanceled)
                    {
                        teamPhotos.Clear();
                        teamPhotos.AddRange(tagPhotosViewModel.SelectedPhotoCollection.Select(p => p.PhotoPath));
                    }
                    vm.CurrentChildViewModel = null;
                    vm.IsChildPageOpen = false;
                };
                // Setting the child view model and IsChildPageOpen together shows the tagging
                // page.
                vm.CurrentChildViewModel = tagPhotosViewModel;
                vm.IsChildPageOpen = true;
            }
        }

        /// <summary>
        /// Lite members never get automatic advancing from the photographer box.
        /// </summary>
        private void OnPhotographerTextChanged(object? sender, TextChangedEventArgs e)
        {
            // Only for regular clients
            if (this.DataContext is ProcessPhotosViewModel viewmodel && viewmodel.IsLiteMember)
                return;

            if (sender is not TextBox txtBox || txtBox.Text is not { } txt)
                return;

            // Only react to user typing while this control has focus
            if (!txtBox.IsFocused)
                return;

            // "1234" advances, while "123" or "12a4" does not. Later keystrokes past four digits
            // post again, but the posted focus check stops them once focus has left.
            if (txt.Length >= 4 && StringUtils.IsDigitsOnly(txt))
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // The posted action runs later, so focus is checked again before moving on.
                    if (!txtBox.IsFocused) return;
                    FocusEventCode();
                }, Avalonia.Threading.DispatcherPriority.Input);
            }
        }

        private void AutoCompleteEvent_LostFocus(object? sender, RoutedEventArgs e)
        {
            if (sender is AutoCompleteBox ac)
            {
                ac.TextChanged -= OnEventTextChanged;
                ac.DropDownClosed -= OnEvent_DropDownClosed;
            }
        }

        /// <summary>
        /// Stores the current text as the baseline. Removing before adding keeps a repeated
        /// GotFocus from subscribing twice, because removing an absent handler does nothing.
        /// </summary>
        private void AutoCompleteEvent_GotFocus(object? sender, GotFocusEventArgs e)
        {
            if (sender is AutoCompleteBox ac)
            {
                _prevEventText = ac.Text ?? string.Empty;
                // Future-proof even if this view can be unloaded/reloaded:
                ac.TextChanged -= OnEventTextChanged;
                ac.DropDownClosed -= OnEvent_DropDownClosed;

                ac.TextChanged += OnEventTextChanged;
                ac.DropDownClosed += OnEvent_DropDownClosed;
            }
        }

        /// <summary>
        /// Detach also unsubscribes, in case the box leaves the tree without losing focus first.
        /// </summary>
        private void AutoCompleteEvent_DetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            if (sender is AutoCompleteBox ac)
            {
                ac.TextChanged -= OnEventTextChanged;
                ac.DropDownClosed -= OnEvent_DropDownClosed;
            }
        }

        // Advance when transitioning from <4 digits to >=4 digits
        private static bool ShouldAdvance(string? oldText, string? newText, AutoCompleteBox box)
        {
            oldText ??= string.Empty;
            newText ??= string.Empty;
            // Ignore while dropdown is open—let selection finish
            if (box.IsDropDownOpen)
                return false;

            // Only when the entire content is digits now
            if (!StringUtils.IsDigitsOnly(newText))
                return false;

            // Typing (increasing length; you can also accept same-length if it’s your definition of “typing”)
            int oldOnes = (oldText).Length;
            int newOnes = newText.Length;
            return oldOnes < 4 && newOnes >= 4;
        }

        /// <summary>
        /// Follows the same rule as OnEventTextChanged. Because TextChanged also updates the
        /// baseline while the dropdown is open, this advances only if the text at close differs
        /// from that baseline and crosses four characters.
        /// </summary>
        private void OnEvent_DropDownClosed(object? sender, EventArgs e)
        {
            if (DataContext is not ProcessPhotosViewModel viewmodel || viewmodel.IsLiteMember)
                return;

            if (sender is AutoCompleteBox box)
            {
                // When dropdown closes, treat it like a selection attempt. Compare with last text.
                string oldText = _prevEventText;
                string newText = box.Text ?? string.Empty;

                if (ShouldAdvance(oldText, newText, box))
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => txtIngestor.Focus(), Avalonia.Threading.DispatcherPriority.Input);

                // The baseline is updated whether or not focus advanced.
                _prevEventText = newText;
            }
        }

        private void OnEventTextChanged(object? sender, TextChangedEventArgs e)
        {
            // Lite members are excluded here as well.
            if (DataContext is not ProcessPhotosViewModel viewmodel || viewmodel.IsLiteMember)
                return;

            if (sender is AutoCompleteBox box)
            {
                // For simplicity, here we compare with the last known text:
                string oldText = _prevEventText;

                string newText = box.Text ?? string.Empty;

                // Focus moves to the ingestor box on the UI thread after current input handling.
                if (ShouldAdvance(oldText, newText, box))
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => txtIngestor.Focus(), Avalonia.Threading.DispatcherPriority.Input);

                // Update baseline
                _prevEventText = newText;
            }
        }

        /// <summary>
        /// Posted to the UI thread. Photographer requests focus and select all text; any other
        /// TextBoxType focuses the event box and opens its dropdown.
        /// </summary>
        private void OnTextBoxFocusMessageRecieved(object recipient, TextBoxFocusMessage message)
        {
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (message.TextBoxType == TextBoxType.Photographer)
                {
                    txtPhotoGrapher.Focus();
                    txtPhotoGrapher.SelectAll();
                }
                else
                {
                    FocusEventCode(true);
                }
            }, Avalonia.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Opening the dropdown is posted a second time, so it runs after the focus change has been
        /// processed.
        /// </summary>
        private void FocusEventCode(bool openDropDown = false)
        {
            FocusAutoComplete(autoCompleteEvent);
            if (openDropDown)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    OpenAutoCompleteDropDown(autoCompleteEvent);
                }, DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Each guard returns without opening: not loaded, disabled, not visible, no items source,
        /// or already open.
        /// </summary>
        private static void OpenAutoCompleteDropDown(AutoCompleteBox ac)
        {
            if (!ac.IsLoaded) return;
            if (!ac.IsEnabled) return;
            if (!ac.IsEffectivelyVisible) return;
            if (ac.ItemsSource == null) return;
            if (ac.IsDropDownOpen) return;

            ac.IsDropDownOpen = true;
        }

        private void TextBoxIngestor_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            // Enter runs the process command when items exist and it can execute; otherwise it
            // raises a browse click. Without a view model, Enter falls through and does nothing.
            if (e.Key == Key.Enter)
            {
                if (DataContext is ProcessPhotosViewModel viewmodel)
                {
                    if (viewmodel.FilesAndFolderCollection.Count > 0)
                    {
                        // We are in a ready to process state
                        if (buttonProcess.Command?.CanExecute(null) == true)
                            buttonProcess.Command.Execute(null);
                    }
                    else
                    {
                        // Ready for browse
                        buttonBrowse.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    }
                    // Enter is marked handled even if the process command could not execute.
                    e.Handled = true;
                    return;
                }
            }
            // Jump to folder picker if user presses Space
            if (e.Key == Key.Space)
            {
                // Open folder picker
                buttonBrowse.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Async void click handler. It returns early if the control has no TopLevel, or if the
        /// picker is cancelled or returns nothing.
        /// </summary>
        private async void ButtonBrowse_Clicked(object? sender, RoutedEventArgs e)
        {
            // Opens folder picker UI
            // Get top level (Window) to show dialog
            var top = TopLevel.GetTopLevel(this);
            if (top is null) return;

            var files = top.StorageProvider;

            // Lets the user pick several folders at once.
            var folders = await files.OpenFolderPickerAsync(new()
            {
                Title = "Select Folders",
                AllowMultiple = true
            });

            if (folders is null || folders.Count == 0)
                return;

            // Get paths
            var selectedPaths = folders
                .Select(f => f.TryGetLocalPath())        // Avalonia.Storage extension
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Where(p => Directory.Exists(p!))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (selectedPaths.Count == 0)
                return;

            // Only folders come from this picker, so AddFiles is never called here.
            if (DataContext is ProcessPhotosViewModel vm)
                await vm.AddFolders(selectedPaths!);
        }
    }
}
