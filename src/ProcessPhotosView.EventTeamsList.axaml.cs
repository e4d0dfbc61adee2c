/*
 * Builds the visuals for a list of event teams in code. A static control template lays out a fixed
 * header row above an items presenter inside a scroll viewer. A per-instance data template creates
 * a lock icon whose symbol, colour and tooltip are bound to the item's IsIngestionLocked flag
 * through converters. The icon template needs an instance because it looks those converters up in
 * this control's resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using DalveTro.ViewModels;
using System.Timers;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.VisualTree;
using Avalonia.Controls.Notifications;
using Avalonia.Styling;
using DalveTro.Services;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Projektanker.Icons.Avalonia;

namespace DalveTro;

public partial class ProcessPhotosView : UserControl
{
    /// <summary>
    /// Shared by the header grid and the 1-pixel divider borders, so the dividers have the same
    /// colour as the header.
    /// </summary>
    private static readonly IBrush HeaderBackground = new ImmutableSolidColorBrush(0xFFF9F9F9u);

    /// <summary>
    /// Scrolling list with a header row for event code, age group and both teams.
    /// </summary>
    public static FuncControlTemplate EventTeamsListTemplate { get; } =
        new FuncControlTemplate((_, scope) => BuildEventTeamsList(scope));

    /// <summary>
    /// Lock icon whose symbol, colour and tooltip follow the item's ingest lock state.
    /// </summary>
    public IDataTemplate IngestLockIconTemplate =>
        new FuncDataTemplate<object>((_, _) => BuildIngestLockIcon());

    private static Control BuildEventTeamsList(INameScope scope)
    {
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("80,1,6*,1,6*,1,6*"),
            Height = 40,
            Background = HeaderBackground,
            Margin = new Thickness(0)
        };
        // Only the first label gets a 10-pixel left inset; the others use 2.
        header.Children.Add(CreateHeaderText(0, "Event Code", 10));
        header.Children.Add(CreateHeaderDivider(1));
        header.Children.Add(CreateHeaderText(2, "Age Group", 2));
        header.Children.Add(CreateHeaderDivider(3));
        header.Children.Add(CreateHeaderText(4, "Team1", 2));
        header.Children.Add(CreateHeaderDivider(5));
        header.Children.Add(CreateHeaderText(6, "Team2", 2));

        // The items control finds its presenter through this registered name; without the
        // registration no rows would appear.
        var itemsPresenter = new ItemsPresenter { Name = "PART_ItemsPresenter" };
        scope.Register("PART_ItemsPresenter", itemsPresenter);

        // The header sits inside the scrolled content, so it scrolls away with the rows instead of
        // staying pinned.
        var rows = new StackPanel { Margin = new Thickness(0) };
        rows.Children.Add(header);
        rows.Children.Add(itemsPresenter);

        var root = new Grid { Width = 800 };
        root.Children.Add(new ScrollViewer
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            Content = rows
        });
        return root;
    }

    private static TextBlock CreateHeaderText(int column, string text, double leftMargin)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0, 5, 0, 5),
            Margin = new Thickness(leftMargin, 0, 0, 0)
        };
        Grid.SetColumn(textBlock, column);
        return textBlock;
    }

    private static Border CreateHeaderDivider(int column)
    {
        var divider = new Border
        {
            Background = HeaderBackground,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        Grid.SetColumn(divider, column);
        return divider;
    }

    private Icon BuildIngestLockIcon()
    {
        // Setting the same width, height and font size keeps the glyph in a square 16-pixel box.
        var icon = new Icon
        {
            FontSize = 16,
            Height = 16,
            Width = 16
        };
        // All three bindings read the same flag and differ only in the converter that turns it
        // into a value.
        icon.Bind(Icon.ForegroundProperty, CreateLockBinding("IngestLockIconColorConverter"));
        icon.Bind(Icon.ValueProperty, CreateLockBinding("IngestLockIconConverter"));
        icon.Bind(ToolTip.TipProperty, CreateLockBinding("IngestLockToolTipConverter"));
        return icon;
    }

    /// <summary>
    /// The path is resolved against the icon's DataContext, which is the list item. If the key is
    /// not found or the resource is not an IValueConverter, the binding has no converter and passes
    /// the flag through unchanged.
    /// </summary>
    private Binding CreateLockBinding(string converterKey) => new("IsIngestionLocked")
    {
        Converter = this.TryFindResource(converterKey, out var converter) ? converter as IValueConverter : null
    };
}
