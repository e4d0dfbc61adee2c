using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DalveTro.ViewModels;

namespace DalveTro
{
    public partial class GetOrdersView : UserControl
    {
        public GetOrdersView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            if (Design.IsDesignMode)
            {
                var mockVm = ServiceHelper.GetRequiredService<GetOrderViewModel>();

                // Progress runs from 0 to 1, so 0.5 shows as "50%" and a half-filled bar.
                mockVm.Progress = 0.5;
                mockVm.ProgressTextMain = "Processing order 1 of 20";
                mockVm.ProgressText1 = "Copying from cloud...";
                mockVm.ProgressText2 = "( Image 1 of 20 )";
                // IsBusy shows the progress panel and disables the input area.
                mockVm.IsBusy = true;

                DataContext = mockVm;
            }

        }

        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // When the page is not allowed, the view model is never told it appeared and no
            // handler is attached.
            if (Global.IsGetOrdersPageAllowed)
            {
                if (DataContext is GetOrderViewModel vm)
                {
                    vm.IsPageVisible = true;
                    vm.OnAppearing(); // Manually trigger OnAppearing logic

                    // Listen for property changes
                    vm.PropertyChanged += OnViewModelPropertyChanged;

                    // Posting at Input priority delays focus until the loaded control can take it.
                    Dispatcher.UIThread.Post(() => txtOrderNumber.Focus(), DispatcherPriority.Input);
                }
            }
        }

        private void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            if (DataContext is GetOrderViewModel vm)
            {
                vm.IsPageVisible = false;

                // Manually trigger OnDisAppearing logic
                vm.OnDisAppearing();

                // Unsubscribe from property changed to prevent memory leaks or repeated handling on re-open
                vm.PropertyChanged -= OnViewModelPropertyChanged;
            }
        }

        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is GetOrderViewModel vm)
            {
                // Only a change to true refocuses; a change back to false does nothing here.
                if (e.PropertyName == nameof(GetOrderViewModel.IsGetOrderResetState) && vm.IsGetOrderResetState)
                {
                    // Focus the text box when IsGetOrderResetState flips
                    // Use Dispatcher to ensure UI is ready
                    Dispatcher.UIThread.Post(() => txtOrderNumber.Focus(), DispatcherPriority.Input);
                }

                if (e.PropertyName == nameof(GetOrderViewModel.IsGetPhotoResetState) && vm.IsGetPhotoResetState)
                {
                    // Focus the additional photo order number box when IsGetPhotoResetState flips
                    // Use Dispatcher to ensure UI is ready
                    Dispatcher.UIThread.Post(() => txtOrderNumber2.Focus(), DispatcherPriority.Input);
                }

                

                // Event codes are at most four characters, so the fourth one moves focus to the
                // photo number box. A three-character code is also accepted but does not move
                // focus.
                if (e.PropertyName == nameof(GetOrderViewModel.EventNumberGetPhoto) && !string.IsNullOrEmpty(vm.EventNumberGetPhoto) && vm.EventNumberGetPhoto.Length >= 4)
                {
                    // Move to the photo number box once the event number is complete
                    // Use Dispatcher to ensure UI is ready
                    Dispatcher.UIThread.Post(() => txtPhotoNumber.Focus(), DispatcherPriority.Input);
                }
            }
        }
    }
}
