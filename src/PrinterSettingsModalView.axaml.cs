using Avalonia.Controls;

namespace DalveTro;

/// <summary>
/// Modal for configuring per-printer print parameters. The ViewModel holds
/// all state and the cancel / apply commands; this code-behind stays empty
/// beyond <c>InitializeComponent</c>.
/// </summary>
public partial class PrinterSettingsModalView : UserControl
{
    /// <summary>
    /// DataContext must be a PrinterSettingsModalViewModel; the compiled bindings assume that type.
    /// </summary>
    public PrinterSettingsModalView()
    {
        InitializeComponent();
    }
}
