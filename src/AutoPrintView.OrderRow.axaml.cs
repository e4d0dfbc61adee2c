/*
 * Builds the cells of an order row in a DataGrid in code: a left-aligned text bound to the row's
 * Order, and a horizontal panel of icon buttons to cancel or redo that order. Each button finds
 * its command on the DataContext of the nearest DataGrid ancestor and passes the row item as the
 * command parameter. Each button is shown only while the row's matching flag is true.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using DalveTro.ViewModels;
using Projektanker.Icons.Avalonia;

namespace DalveTro;

public partial class AutoPrintView : UserControl
{
    private static Control BuildOrderText()
    {
        var textBlock = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Left,
            Margin = new Thickness(12, 0, 0, 0)
        };
        textBlock.Classes.Add("Tertiary");
        textBlock.Bind(TextBlock.TextProperty, new Binding("Order"));
        return textBlock;
    }

    private static Control BuildOrderActions()
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Cancel order
        var cancelButton = CreateOrderButton("CancelOrderCommand", "CanCancelOrder", "Cancel order", "fas fa-xmark");
        // Only the cancel button gets an automation name here; the redo button has just its
        // tooltip.
        AutomationProperties.SetName(cancelButton, "Cancel order");
        panel.Children.Add(cancelButton);

        // Redo order
        var redoButton = CreateOrderButton("RedoOrderCommand", "CanReplayOrder", "Redo order", "fas fa-rotate-left");
        panel.Children.Add(redoButton);

        return panel;
    }

    private static Button CreateOrderButton(string commandPath, string visibilityPath, string toolTip, string iconValue)
    {
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new Icon
            {
                Value = iconValue,
                Width = 16,
                Height = 16,
                FontSize = 16
            }
        };
        button.Classes.Add("Btn");
        button.Classes.Add("Small");
        button.Classes.Add("Tertiary");
        button.Bind(ThemeProperty, new DynamicResourceExtension("BorderlessButton"));
        // The commands are on the grid's DataContext, not on the row item, so the path is resolved
        // against the ancestor DataGrid.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{commandPath}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(DataGrid)
            }
        });
        // An empty binding passes the row's own data context, so the shared grid command receives
        // the order that was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        ToolTip.SetTip(button, toolTip);
        button.Bind(IsVisibleProperty, new Binding(visibilityPath));
        return button;
    }
}
