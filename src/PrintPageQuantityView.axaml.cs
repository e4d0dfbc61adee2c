/*
 * Loads the control's markup, finds the quantity NumericUpDown by name and attaches a focus-loss
 * handler that replaces an empty or negative quantity with zero.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace DalveTro;

public partial class PrintPageQuantityView : UserControl
{
    public PrintPageQuantityView()
    {
        InitializeComponent();

        var textBoxNumericUpDownQuantity = this.FindControl<NumericUpDown>("textBoxNumericUpDownQuantity");
        if (textBoxNumericUpDownQuantity != null)
        {
            // Bubble routing lets focus loss from the control's inner parts reach this handler
            // too.
            textBoxNumericUpDownQuantity.AddHandler(LostFocusEvent, OnLostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }
    }

    private void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is NumericUpDown numericUpDown)
        {
            // A cleared field (null) or -3 becomes 0; positive values stay unchanged.
            if (numericUpDown.Value == null || numericUpDown.Value < 0)
            {
                numericUpDown.Value = 0;
            }
        }
    }
}
