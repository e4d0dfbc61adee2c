using Avalonia.Controls;
using DalveTro.Services;
using DalveTro.ViewModels;

namespace DalveTro;

/// <summary>
/// Shows the current page (welcome or main) through the view locator, with the program's dialog
/// layer over it and the toasts on it.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        RootPanel.Children.Add(DialogHost.Instance);

        if (Design.IsDesignMode)
            return;

        DataContext = ServiceHelper.GetRequiredService<MainWindowViewModel>();
        Opened += (_, _) => ServiceHelper.GetRequiredService<INotificationService>().Initialize(this);
    }
}
