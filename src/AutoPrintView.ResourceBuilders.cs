using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using DalveTro.Models;
using DalveTro.Models.Templified;

namespace DalveTro;

/// <summary>
/// What the missing AutoPrintView.axaml would have given the code-built view (PopulateLayout in
/// AutoPrintView.Layout.axaml.cs): InitializeComponent, the two named fields and the builders of
/// its resources and cells.
/// </summary>
public partial class AutoPrintView
{
    private Grid childContentGrid = null!;
    private Ursa.Controls.MultiAutoCompleteBox MainEventsMultiAutoCompleteBox = null!;

    private void InitializeComponent()
    {
        PopulateLayout(new ViewServices(this), this);
        var scope = NameScope.GetNameScope(this)!;
        childContentGrid = (Grid)scope.Find("childContentGrid")!;
        MainEventsMultiAutoCompleteBox = (Ursa.Controls.MultiAutoCompleteBox)scope.Find("MainEventsMultiAutoCompleteBox")!;
    }

    /// <summary>Hands the builders the view being built (the status badge reads its converters from the view's resources).</summary>
    private sealed class ViewServices(AutoPrintView view) : IServiceProvider
    {
        public AutoPrintView View { get; } = view;

        public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(View) ? View : null;
    }

    private static class ResourceBuilders
    {
        private static AutoPrintView View(IServiceProvider serviceProvider) => ((ViewServices)serviceProvider).View;

        // Resources: the status converters and the source switches' opacity and ON/OFF text.
        public static object StatusBackgroundConverter(IServiceProvider serviceProvider) => CreateStatusBackgroundConverter();
        public static object StatusForegroundConverter(IServiceProvider serviceProvider) => CreateStatusForegroundConverter();
        public static object EnabledOpacityConverter(IServiceProvider serviceProvider) => CreateEnabledOpacityConverter();
        public static object OnOffConverter(IServiceProvider serviceProvider) => CreateOnOffConverter();

        /// <summary>A main event in the dropdowns: its name over its code and location.</summary>
        public static object MainEventDropdownItem(IServiceProvider serviceProvider) => new FuncDataTemplate<MainEvents>((_, _) =>
        {
            var panel = new StackPanel { Spacing = 2, Margin = new Thickness(2, 4) };
            var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            name.Bind(TextBlock.TextProperty, new Binding(nameof(MainEvents.MainEventName)));
            var detail = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Opacity = 0.7 };
            foreach (var path in new[] { nameof(MainEvents.MainEventCode), nameof(MainEvents.MainEventLocation) })
            {
                var part = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
                part.Bind(TextBlock.TextProperty, new Binding(path));
                detail.Children.Add(part);
            }
            panel.Children.Add(name);
            panel.Children.Add(detail);
            return panel;
        }, supportsRecycling: true);

        /// <summary>A picked main event (a tag, or the closed combo box): its name.</summary>
        public static object MainEventSelectedItem(IServiceProvider serviceProvider) => new FuncDataTemplate<MainEvents>((_, _) =>
        {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
            text.Bind(TextBlock.TextProperty, new Binding(nameof(MainEvents.MainEventName)));
            return text;
        }, supportsRecycling: true);

        /// <summary>A main event's location line.</summary>
        public static object MainEventLocation(IServiceProvider serviceProvider) => new FuncDataTemplate<MainEvents>((_, _) =>
        {
            var text = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            text.Bind(TextBlock.TextProperty, new Binding(nameof(MainEvents.MainEventLocation)));
            return text;
        }, supportsRecycling: true);

        /// <summary>A Templified print location: its name and routing code.</summary>
        public static object PrintLocationItem(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
            var name = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
            name.Bind(TextBlock.TextProperty, new Binding(nameof(TemplifiedPrintLocation.Name)));
            var code = new TextBlock { Opacity = 0.6 };
            code.Bind(TextBlock.TextProperty, new Binding(nameof(TemplifiedPrintLocation.RoutingCode)));
            panel.Children.Add(name);
            panel.Children.Add(code);
            return panel;
        }

        // Print queue cells: Order, Status badge, Time, Cancel/Redo.
        public static object OrderCell(IServiceProvider serviceProvider) => BuildOrderText();
        public static object StatusBadgeCell(IServiceProvider serviceProvider) => View(serviceProvider).CreateStatusBadge();

        public static object TimeCell(IServiceProvider serviceProvider)
        {
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            text.Bind(TextBlock.TextProperty, new Binding("Time"));
            return text;
        }

        public static object ActionsCell(IServiceProvider serviceProvider) => BuildOrderActions();
    }
}
