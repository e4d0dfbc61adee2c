/*
 * Keeps the view model in step with this view's load and unload, and moves keyboard focus when
 * certain view-model properties change. On load it marks the page visible, calls OnAppearing and
 * subscribes to PropertyChanged. On unload it reverses those steps, but only while
 * Global.IsTeamPhotosPageAllowed is true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DalveTro.ViewModels;
using System.ComponentModel;

namespace DalveTro;

public partial class TeamPhotosView : UserControl
{
    public TeamPhotosView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Sample busy-state values give the designer a populated progress display.
        if (Design.IsDesignMode)
        {
            TeamPhotosViewModel vm = ServiceHelper.GetRequiredService<TeamPhotosViewModel>();
            vm.Progress = 0.5;
            vm.ProgressText1 = "Copying from cloud...";
            vm.ProgressText2 = "( Image 1 of 20 )";
            vm.IsBusy = true;

            DataContext = vm;
        }
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        // When this flag is false the handler stays attached and OnDisAppearing is not called.
        if (Global.IsTeamPhotosPageAllowed)
        {
            if (DataContext is TeamPhotosViewModel viewModel)
            {
                viewModel.IsPageVisible = false;
                viewModel.OnDisAppearing();
                viewModel.PropertyChanged -= TeamPhotosViewModel_PropertyChanged;
            }
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is TeamPhotosViewModel viewModel)
        {
            viewModel.IsPageVisible = true;
            viewModel.OnAppearing();
            viewModel.PropertyChanged += TeamPhotosViewModel_PropertyChanged;
        }
    }

    private void TeamPhotosViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is TeamPhotosViewModel viewModel)
        {
            if (e.PropertyName == nameof(TeamPhotosViewModel.IsUIResetState))
            {
                if (viewModel.IsUIResetState)
                {
                    // Posting runs the focus change later on the UI thread, not inside the
                    // property-change notification.
                    Dispatcher.UIThread.Post(() => { FocusAutoComplete(autoCompleteEvent); }, DispatcherPriority.Input);
                }
            }
            else if (e.PropertyName == nameof(TeamPhotosViewModel.EventCodeDisplay))
            {
                // For example, EventCode "AB12" with a non-empty display moves focus to the
                // button, while "AB1" does not.
                if (!string.IsNullOrEmpty(viewModel.EventCodeDisplay) && !string.IsNullOrEmpty(viewModel.EventCode) && viewModel.EventCode.Length >= 4)
                {
                    Dispatcher.UIThread.Post(() => { btnRemoveBgCopy.Focus(); }, DispatcherPriority.Input);
                }
            }
        }
    }

    private void FocusAutoComplete(AutoCompleteBox ac)
    {
        // The inner TextBox is found in the visual tree; if none exists yet, no focus change
        // happens.
        TextBox? textBox = ac.FindDescendantOfType<TextBox>();
        textBox?.Focus();
    }
}
