/*
 * Builds parts of the auto-print view in code: value converters, data templates for MainEvents
 * items, and small text and badge controls. Their content comes from bindings on named properties
 * of whatever data context they receive. The static factories need no view instance. The status
 * badge is built per instance because it looks up its converters as resources through this
 * control. It binds Status three times: once for its background, and twice through the same
 * foreground resource key for the dot and the label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using DalveTro.Converters;
using DalveTro.Models;
using System;

namespace DalveTro;

public partial class AutoPrintView : UserControl
{
    private static AutoPrintStatusToBackgroundConverter CreateStatusBackgroundConverter()
    {
        return new AutoPrintStatusToBackgroundConverter();
    }

    private static AutoPrintStatusToForegroundConverter CreateStatusForegroundConverter()
    {
        return new AutoPrintStatusToForegroundConverter();
    }

    private static BoolToObjectConverter CreateEnabledOpacityConverter()
    {
        // True maps to the string "1" and false to "0.45". These are text, so a numeric target
        // receives them only if the binding converts the strings.
        return new BoolToObjectConverter
        {
            TrueObject = "1",
            FalseObject = "0.45",
        };
    }

    private static BoolToObjectConverter CreateOnOffConverter()
    {
        return new BoolToObjectConverter
        {
            TrueObject = "ON",
            FalseObject = "OFF",
        };
    }

    private static FuncDataTemplate<MainEvents> CreateRunningLargeTemplate()
    {
        // The item argument is ignored, and the binding path resolves against the DataContext the
        // template host supplies, so that object needs an IsAutoPrintRunning property. This
        // differs from the template below only in its font size of 16.
        return new FuncDataTemplate<MainEvents>((item, scope) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("IsAutoPrintRunning"));
            text.FontSize = 16;
            return text;
        });
    }

    private static FuncDataTemplate<MainEvents> CreateRunningTemplate()
    {
        return new FuncDataTemplate<MainEvents>((item, scope) =>
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("IsAutoPrintRunning"));
            return text;
        });
    }

    private static FuncDataTemplate<MainEvents> CreateTimestampTemplate()
    {
        return new FuncDataTemplate<MainEvents>((item, scope) =>
        {
            var text = new TextBlock();
            // No format string is given, so the text is whatever the binding's default string
            // conversion makes of Timestamp.
            text.Bind(TextBlock.TextProperty, new Binding("Timestamp"));
            return text;
        });
    }

    private static TextBlock CreateLevelText()
    {
        var text = new TextBlock();
        // Unlike the templates above, this returns a single control, which reads Level from
        // whichever DataContext it inherits where it is placed.
        text.Bind(TextBlock.TextProperty, new Binding("Level"));
        return text;
    }

    private static Border CreateHistoryStatusPanel()
    {
        // Padding is 12 on the left and right and 8 on the top and bottom.
        var border = new Border
        {
            Padding = new Thickness(12, 8, 12, 8),
        };

        var text = new TextBlock();
        border.Child = text;
        text.Bind(TextBlock.TextProperty, new Binding("HistoryStatus"));
        text.FontFamily = new FontFamily("Consolas");
        text.FontSize = 16;
        text.VerticalAlignment = VerticalAlignment.Center;

        return border;
    }

    private Border CreateStatusBadge()
    {
        var border = new Border();
        border.Classes.Add("statusBadge");
        // If the lookup does not produce an IValueConverter, the as cast gives null and the
        // background binding runs without a converter.
        border.Bind(Border.BackgroundProperty, new Binding("Status")
        {
            Converter = this.FindResource("AutoPrintStatusToBackgroundConverter") as IValueConverter,
        });
        border.BorderBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);
        border.BorderThickness = new Thickness(0, 0, 0, 0);
        border.Bind(ToolTip.TipProperty, new Binding("StatusToolTip"));
        border.VerticalAlignment = VerticalAlignment.Center;
        border.Padding = new Thickness(10, 4, 10, 4);

        var panel = new StackPanel();
        border.Child = panel;
        panel.Orientation = Orientation.Horizontal;
        panel.Spacing = 6;
        panel.HorizontalAlignment = HorizontalAlignment.Center;
        panel.VerticalAlignment = VerticalAlignment.Center;

        var dot = new Ellipse();
        panel.Children.Add(dot);
        dot.Width = 8;
        dot.Height = 8;
        // The dot uses the same converter key as the label's foreground below, so the two take
        // their colour from one resource.
        dot.Bind(Shape.FillProperty, new Binding("Status")
        {
            Converter = this.FindResource("AutoPrintStatusToForegroundConverter") as IValueConverter,
        });
        dot.VerticalAlignment = VerticalAlignment.Center;

        var text = new TextBlock();
        panel.Children.Add(text);
        // The label shows Status itself, converted to text by the binding.
        text.Bind(TextBlock.TextProperty, new Binding("Status"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("Status")
        {
            Converter = this.FindResource("AutoPrintStatusToForegroundConverter") as IValueConverter,
        });
        text.FontWeight = FontWeight.SemiBold;
        text.FontSize = 13;
        text.VerticalAlignment = VerticalAlignment.Center;

        return border;
    }
}
