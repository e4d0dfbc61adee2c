/*
 * Builds the whole AutoPrintView visual tree in code instead of markup. PopulateLayout first
 * registers lazily built converters and templates from ResourceBuilders, then adds styles. It then
 * assembles a header card, two source cards (Orders and Templified), a print-queue DataGrid and a
 * full-size overlay, binding each control by path to the inherited DataContext. Small static
 * helpers build the repeated pieces. Resource values are resolved once, through
 * FindStaticResource, which checks the view and then the application. Named controls go into a
 * NameScope that is attached to the view and completed as the last step, so every registration
 * must happen before that.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Primitives.PopupPositioning;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using DalveTro.Models.Templified;
using DalveTro.ViewModels;
using Projektanker.Icons.Avalonia;
using Ursa.Controls;

namespace DalveTro;

public partial class AutoPrintView : UserControl
{
    /// <summary>
    /// Fills the given view with its content, styles and resources. None of the bindings set a
    /// Source, so each path resolves against whatever DataContext the view inherits. The steps are
    /// order-dependent: resource keys must exist before they are looked up, and DockPanel children
    /// must be added in the order their docking needs.
    /// </summary>
    private static void PopulateLayout(IServiceProvider serviceProvider, AutoPrintView view)
    {
        // Names registered here become resolvable by name on the view only after the scope is
        // attached below. Completing the scope ends registration, so any new named control must be
        // registered before the last two statements of this method.
        var nameScope = new NameScope();

        // With KeyboardNavigationMode.Once, Tab moves focus into this view a single time and the
        // next Tab leaves it, instead of cycling through every child control.
        KeyboardNavigation.SetTabNavigation(view, KeyboardNavigationMode.Once);
        view.Background = new ImmutableSolidColorBrush(0xFFF8FAFC);

        // AddDeferred is a ResourceDictionary member, not an IResourceDictionary one.
        var resources = (ResourceDictionary)view.Resources;
        // Each factory runs only when its key is first looked up, capturing serviceProvider so
        // ResourceBuilders can build the value then. The discarded lambda parameter is not used.
        resources.AddDeferred("AutoPrintStatusToBackgroundConverter", _ => ResourceBuilders.StatusBackgroundConverter(serviceProvider));
        resources.AddDeferred("AutoPrintStatusToForegroundConverter", _ => ResourceBuilders.StatusForegroundConverter(serviceProvider));
        // These two converters feed every enabled/disabled binding of the source cards: one maps a
        // source flag to an opacity, the other maps it to the short on/off label.
        resources.AddDeferred("SourceEnabledOpacity", _ => ResourceBuilders.EnabledOpacityConverter(serviceProvider));
        resources.AddDeferred("SourceEnabledText", _ => ResourceBuilders.OnOffConverter(serviceProvider));
        // The two main-event templates are shared by both the multi-select box and the Templified
        // combo box. They are first requested by the SetStaticResource calls further down.
        resources.AddDeferred("MainEventsDropdownItemTemplate", _ => ResourceBuilders.MainEventDropdownItem(serviceProvider));
        resources.AddDeferred("MainEventsSelectedItemTemplate", _ => ResourceBuilders.MainEventSelectedItem(serviceProvider));
        resources.AddDeferred("MainEventsLocationTemplate", _ => ResourceBuilders.MainEventLocation(serviceProvider));

        // Styles are added after the resources so that the resource lookup inside AddStyles runs
        // with the view's dictionary already filled. The key it uses is not among the ones
        // registered above, so it resolves from the application.
        AddStyles(view);

        // These lookups trigger the deferred factories registered above. The "as" cast yields null
        // if a key is missing or the value is not an IValueConverter, and the bindings that use
        // these variables would then run with no converter.
        var sourceEnabledOpacity = FindStaticResource(view, "SourceEnabledOpacity") as IValueConverter;
        var sourceEnabledText = FindStaticResource(view, "SourceEnabledText") as IValueConverter;

        // The root grid has a single cell shared by the main layout and the overlay added near the
        // end. The overlay, added later and given a higher ZIndex, draws on top.
        var rootGrid = new Grid();
        view.Content = rootGrid;

        // Rows: header card (Auto), sources (Auto), and the print queue, which takes all remaining
        // height (*).
        var mainGrid = new Grid
        {
            Margin = new Thickness(10),
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            RowSpacing = 10
        };
        rootGrid.Children.Add(mainGrid);

        // Header card with the auto print switch, status and settings button
        var headerCard = CreateCard(view);
        Grid.SetRow(headerCard, 0);
        mainGrid.Children.Add(headerCard);

        // LastChildFill lets the last child added take the space left between the left-docked
        // toggle and the right-docked settings button. That is why the status panel is added after
        // both of them.
        var headerPanel = new DockPanel
        {
            Height = 65,
            Margin = new Thickness(10, 0, 10, 0),
            LastChildFill = true
        };
        headerCard.Child = headerPanel;

        // Empty On/Off content hides the switch's own labels; the state is shown by the
        // running/stopped lines next to it instead.
        var autoPrintToggle = new ToggleSwitch
        {
            OnContent = "",
            OffContent = "",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        };
        DockPanel.SetDock(autoPrintToggle, Dock.Left);
        autoPrintToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsAutoPrintEnabled") { Mode = BindingMode.TwoWay });
        headerPanel.Children.Add(autoPrintToggle);

        var settingsButton = new Button { VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(settingsButton, Dock.Right);
        settingsButton.Classes.Add("Btn");
        settingsButton.Classes.Add("Large");
        settingsButton.Classes.Add("Black");
        // A DynamicResourceExtension binding keeps the theme in sync if the resource changes
        // later. This differs from SetStaticResource, which copies the value once.
        settingsButton.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension("OutlineButton"));
        settingsButton.Bind(Button.CommandProperty, new Binding("OpenAutoPrintSettingsCommand"));
        var settingsContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        settingsContent.Children.Add(CreateIcon("fas fa-gear", 18));
        settingsContent.Children.Add(new TextBlock { Text = "Auto Print Settings", VerticalAlignment = VerticalAlignment.Center });
        settingsButton.Content = settingsContent;
        headerPanel.Children.Add(settingsButton);

        // Added last, so it becomes the filling middle child of the DockPanel and sits between the
        // toggle and the settings button.
        var statusPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        headerPanel.Children.Add(statusPanel);
        statusPanel.Children.Add(CreateTitle(view, "Auto Print"));

        var runningPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        // The "!" prefix in the other panel's path negates the same boolean, so exactly one of the
        // running and stopped lines is visible at a time.
        runningPanel.Bind(IsVisibleProperty, new Binding("IsAutoPrintEnabled"));
        // Dot and text use the same brush key so the indicator and its message share one colour.
        runningPanel.Children.Add(CreateStatusDot(view, "SemiGreen5"));
        runningPanel.Children.Add(CreateStatusText(view, "Running - watching for new orders", "SemiGreen5"));
        statusPanel.Children.Add(runningPanel);

        var stoppedPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        stoppedPanel.Bind(IsVisibleProperty, new Binding("!IsAutoPrintEnabled"));
        stoppedPanel.Children.Add(CreateStatusDot(view, "SemiRed5"));
        stoppedPanel.Children.Add(CreateStatusText(view, "Stopped - auto print is off", "SemiRed5"));
        statusPanel.Children.Add(stoppedPanel);

        // Sources
        var sourcesGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowSpacing = 8,
            ColumnSpacing = 0
        };
        Grid.SetRow(sourcesGrid, 1);
        mainGrid.Children.Add(sourcesGrid);

        var printFromLabel = CreateSectionLabel(view, "PRINT FROM");
        printFromLabel.Margin = new Thickness(2, 4, 0, 0);
        Grid.SetRow(printFromLabel, 0);
        Grid.SetColumnSpan(printFromLabel, 2);
        sourcesGrid.Children.Add(printFromLabel);

        // Orders source card
        var ordersCard = CreateCard(view);
        ordersCard.Margin = new Thickness(0, 0, 5, 0);
        Grid.SetRow(ordersCard, 1);
        Grid.SetColumn(ordersCard, 0);
        sourcesGrid.Children.Add(ordersCard);

        // Rows: a fixed 55-high header, the section label, then the selection box. The 42-wide
        // second column fits the 40-wide buttons plus their 1-unit margins on each side (40 + 1 +
        // 1 = 42).
        var ordersGrid = new Grid
        {
            Margin = new Thickness(10, 0, 10, 10),
            RowDefinitions = new RowDefinitions("55,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("*,42"),
            ColumnSpacing = 8
        };
        ordersCard.Child = ordersGrid;

        // Columns: logo (Auto), title filling the remaining width (*), then the ship-orders
        // checkbox and the on/off switch, each sized to content.
        var ordersHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
            ColumnSpacing = 10
        };
        Grid.SetRow(ordersHeader, 0);
        Grid.SetColumn(ordersHeader, 0);
        Grid.SetColumnSpan(ordersHeader, 2);
        ordersGrid.Children.Add(ordersHeader);

        // The logo's opacity follows IsOrdersSourceEnabled through the same converter used by the
        // title, so the whole header dims together when the source is off.
        var ordersLogo = CreateSourceLogo("avares://DalveTro/Assets/Images/zaldevia_rules_logo.png", "IsOrdersSourceEnabled", sourceEnabledOpacity);
        Grid.SetColumn(ordersLogo, 0);
        ordersHeader.Children.Add(ordersLogo);

        var ordersTitlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(ordersTitlePanel, 1);
        var ordersTitle = CreateTitle(view, "Orders");
        // The name is set on the control and also registered in the scope so it can be found by
        // name once the scope is attached at the end.
        ordersTitle.Name = "GFOrdersCardTitleTextBlock";
        nameScope.Register("GFOrdersCardTitleTextBlock", ordersTitle);
        ordersTitle.Bind(OpacityProperty, new Binding("IsOrdersSourceEnabled") { Converter = sourceEnabledOpacity });
        ordersTitle.VerticalAlignment = VerticalAlignment.Center;
        ordersTitlePanel.Children.Add(ordersTitle);
        ordersHeader.Children.Add(ordersTitlePanel);

        var includeShipOrdersCheckBox = new CheckBox
        {
            Margin = new Thickness(0, 0, 15, 0),
            Content = "Include ship orders",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(includeShipOrdersCheckBox, 2);
        // Disabling the checkbox does not clear IncludeShipOrders; its two-way value stays as it
        // was while the source is off.
        includeShipOrdersCheckBox.Bind(IsEnabledProperty, new Binding("IsOrdersSourceEnabled"));
        includeShipOrdersCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IncludeShipOrders") { Mode = BindingMode.TwoWay });
        ordersHeader.Children.Add(includeShipOrdersCheckBox);

        var ordersSwitch = CreateSourceSwitch(view, "IsOrdersSourceEnabled", sourceEnabledText);
        Grid.SetColumn(ordersSwitch, 3);
        ordersHeader.Children.Add(ordersSwitch);

        var mainEventsLabel = CreateSectionLabel(view, "MAIN EVENTS");
        mainEventsLabel.Margin = new Thickness(0, 10, 0, 7);
        Grid.SetRow(mainEventsLabel, 1);
        Grid.SetColumn(mainEventsLabel, 0);
        mainEventsLabel.Bind(IsEnabledProperty, new Binding("IsOrdersSourceEnabled"));
        ordersGrid.Children.Add(mainEventsLabel);

        // Also registered by name below. The "AutoPrintInput" class added to it is what every
        // MultiAutoCompleteBox selector in AddStyles matches on, so removing the class drops all
        // those template overrides.
        var mainEventsBox = new MultiAutoCompleteBox
        {
            Name = "MainEventsMultiAutoCompleteBox",
            Height = 96,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
            BorderThickness = new Thickness(0.5)
        };
        nameScope.Register("MainEventsMultiAutoCompleteBox", mainEventsBox);
        Grid.SetRow(mainEventsBox, 2);
        Grid.SetColumn(mainEventsBox, 0);
        mainEventsBox.Classes.Add("AutoPrintInput");
        // The border brush is looked up once here; later changes to the SemiGrey1 resource will
        // not reach this control.
        SetStaticResource(view, mainEventsBox, TemplatedControl.BorderBrushProperty, "SemiGrey1");
        // AutoPrintMainEvents is also the items source of the Templified combo box. The two
        // controls keep separate selections: SelectedAppMainEvents here and SelectedMainEvent
        // there.
        mainEventsBox.Bind(MultiAutoCompleteBox.ItemsSourceProperty, new Binding("AutoPrintMainEvents"));
        mainEventsBox.Bind(MultiAutoCompleteBox.SelectedItemsProperty, new Binding("SelectedAppMainEvents") { Mode = BindingMode.TwoWay });
        // These lookups are what first instantiate the two deferred template resources; the combo
        // box further down receives the same template instances.
        SetStaticResource(view, mainEventsBox, MultiAutoCompleteBox.ItemTemplateProperty, "MainEventsDropdownItemTemplate");
        SetStaticResource(view, mainEventsBox, MultiAutoCompleteBox.SelectedItemTemplateProperty, "MainEventsSelectedItemTemplate");
        mainEventsBox.Bind(IsEnabledProperty, new Binding("IsOrdersSourceEnabled"));
        ordersGrid.Children.Add(mainEventsBox);

        var mainEventsButtons = new StackPanel
        {
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Grid.SetRow(mainEventsButtons, 2);
        Grid.SetColumn(mainEventsButtons, 1);
        // Binding IsEnabled on the stack panel disables both child buttons at once when the Orders
        // source is off.
        mainEventsButtons.Bind(IsEnabledProperty, new Binding("IsOrdersSourceEnabled"));
        ordersGrid.Children.Add(mainEventsButtons);

        var addMainEventButton = new Button
        {
            Width = 40,
            Height = 40,
            Padding = new Thickness(0),
            Margin = new Thickness(1, 0, 1, 0),
            Content = CreateIcon("fas fa-plus", 16)
        };
        addMainEventButton.Classes.Add("Btn");
        addMainEventButton.Classes.Add("Medium");
        addMainEventButton.Classes.Add("Success");
        addMainEventButton.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension("SolidButton"));
        // Unlike the refresh button, this button is not command-bound; its Click is routed to the
        // view's MainEventsAddButton_Click handler.
        addMainEventButton.Click += view.MainEventsAddButton_Click;
        mainEventsButtons.Children.Add(addMainEventButton);

        // The same RefreshMainEventsCommand is bound again for the Templified card, so both
        // refresh buttons invoke one command.
        var refreshMainEventsButton = CreateRefreshButton("RefreshMainEventsCommand", new Thickness(1, 0, 1, 0));
        ToolTip.SetTip(refreshMainEventsButton, "Refresh main events");
        mainEventsButtons.Children.Add(refreshMainEventsButton);

        // Templified source card
        var templifiedCard = CreateCard(view);
        templifiedCard.Margin = new Thickness(5, 0, 0, 0);
        Grid.SetRow(templifiedCard, 1);
        Grid.SetColumn(templifiedCard, 1);
        sourcesGrid.Children.Add(templifiedCard);

        // Columns: checkbox (Auto), combo box (*), refresh button (42). The header spans all
        // three.
        var templifiedGrid = new Grid
        {
            Margin = new Thickness(10, 0, 10, 10),
            RowDefinitions = new RowDefinitions("55,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,*,42"),
            ColumnSpacing = 5
        };
        templifiedCard.Child = templifiedGrid;

        var templifiedHeader = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        Grid.SetRow(templifiedHeader, 0);
        Grid.SetColumn(templifiedHeader, 0);
        Grid.SetColumnSpan(templifiedHeader, 3);
        templifiedGrid.Children.Add(templifiedHeader);

        var templifiedLogo = CreateSourceLogo("avares://DalveTro/Assets/Images/templified_logo.png", "IsTemplifiedEnabled", sourceEnabledOpacity);
        Grid.SetColumn(templifiedLogo, 0);
        templifiedHeader.Children.Add(templifiedLogo);

        var templifiedTitlePanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(templifiedTitlePanel, 1);
        var templifiedTitle = CreateTitle(view, "Templified");
        templifiedTitle.Bind(OpacityProperty, new Binding("IsTemplifiedEnabled") { Converter = sourceEnabledOpacity });
        templifiedTitle.VerticalAlignment = VerticalAlignment.Center;
        templifiedTitlePanel.Children.Add(templifiedTitle);
        templifiedHeader.Children.Add(templifiedTitlePanel);

        var templifiedSwitch = CreateSourceSwitch(view, "IsTemplifiedEnabled", sourceEnabledText);
        Grid.SetColumn(templifiedSwitch, 2);
        templifiedHeader.Children.Add(templifiedSwitch);

        var mainEventCheckBox = new CheckBox
        {
            Margin = new Thickness(0, 10, 0, 0),
            Content = "Main Event",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(mainEventCheckBox, 1);
        Grid.SetColumn(mainEventCheckBox, 0);
        // The checkboxes are enabled by IsTemplifiedEnabled, while the combo box and refresh
        // button in the same row use the separate IsTemplifiedMainEventEnabled flag for both
        // opacity and IsEnabled.
        mainEventCheckBox.Bind(IsEnabledProperty, new Binding("IsTemplifiedEnabled"));
        mainEventCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("UseTemplifiedMainEvent") { Mode = BindingMode.TwoWay });
        templifiedGrid.Children.Add(mainEventCheckBox);

        // The margin's top value (10 here, 16 for the location row) matches the checkbox in the
        // same row so their contents line up vertically.
        var mainEventComboBox = CreateTemplifiedComboBox(view, new Thickness(0, 10, 0, 0));
        Grid.SetRow(mainEventComboBox, 1);
        Grid.SetColumn(mainEventComboBox, 1);
        mainEventComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("AutoPrintMainEvents"));
        mainEventComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedMainEvent") { Mode = BindingMode.TwoWay });
        // The placeholder is shown while SelectedMainEvent is null.
        mainEventComboBox.PlaceholderText = "Select a Main Event";
        SetStaticResource(view, mainEventComboBox, ItemsControl.ItemTemplateProperty, "MainEventsDropdownItemTemplate");
        SetStaticResource(view, mainEventComboBox, ComboBox.SelectionBoxItemTemplateProperty, "MainEventsSelectedItemTemplate");
        mainEventComboBox.Bind(OpacityProperty, new Binding("IsTemplifiedMainEventEnabled") { Converter = sourceEnabledOpacity });
        mainEventComboBox.Bind(IsEnabledProperty, new Binding("IsTemplifiedMainEventEnabled"));
        templifiedGrid.Children.Add(mainEventComboBox);

        var refreshTemplifiedMainEventsButton = CreateRefreshButton("RefreshMainEventsCommand", new Thickness(1, 10, 0, 0));
        Grid.SetRow(refreshTemplifiedMainEventsButton, 1);
        Grid.SetColumn(refreshTemplifiedMainEventsButton, 2);
        ToolTip.SetTip(refreshTemplifiedMainEventsButton, "Refresh main events");
        refreshTemplifiedMainEventsButton.Bind(OpacityProperty, new Binding("IsTemplifiedMainEventEnabled") { Converter = sourceEnabledOpacity });
        refreshTemplifiedMainEventsButton.Bind(IsEnabledProperty, new Binding("IsTemplifiedMainEventEnabled"));
        templifiedGrid.Children.Add(refreshTemplifiedMainEventsButton);

        var locationCheckBox = new CheckBox
        {
            Margin = new Thickness(0, 16, 0, 0),
            Content = "Location",
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(locationCheckBox, 2);
        Grid.SetColumn(locationCheckBox, 0);
        locationCheckBox.Bind(IsEnabledProperty, new Binding("IsTemplifiedEnabled"));
        locationCheckBox.Bind(ToggleButton.IsCheckedProperty, new Binding("UseTemplifiedLocation") { Mode = BindingMode.TwoWay });
        templifiedGrid.Children.Add(locationCheckBox);

        var locationComboBox = CreateTemplifiedComboBox(view, new Thickness(0, 16, 0, 0));
        Grid.SetRow(locationComboBox, 2);
        Grid.SetColumn(locationComboBox, 1);
        locationComboBox.Bind(ItemsControl.ItemsSourceProperty, new Binding("TemplifiedPrintLocations"));
        locationComboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedTemplifiedPrintLocation") { Mode = BindingMode.TwoWay });
        locationComboBox.PlaceholderText = "Select a Location";
        locationComboBox.Bind(OpacityProperty, new Binding("IsTemplifiedLocationEnabled") { Converter = sourceEnabledOpacity });
        locationComboBox.Bind(IsEnabledProperty, new Binding("IsTemplifiedLocationEnabled"));
        // The FuncDataTemplate matches only TemplifiedPrintLocation items and calls the builder
        // for every item shown, creating a new control each time. The cast to Control throws an
        // InvalidCastException if the builder returns anything else.
        locationComboBox.ItemTemplate = new FuncDataTemplate<TemplifiedPrintLocation>((_, _) => (Control)ResourceBuilders.PrintLocationItem(serviceProvider));
        templifiedGrid.Children.Add(locationComboBox);

        // This button uses its own command, RefreshTemplifiedLocationsCommand, and follows
        // IsTemplifiedLocationEnabled instead of the main-event flag.
        var refreshLocationsButton = CreateRefreshButton("RefreshTemplifiedLocationsCommand", new Thickness(1, 16, 0, 0));
        Grid.SetRow(refreshLocationsButton, 2);
        Grid.SetColumn(refreshLocationsButton, 2);
        refreshLocationsButton.Bind(OpacityProperty, new Binding("IsTemplifiedLocationEnabled") { Converter = sourceEnabledOpacity });
        refreshLocationsButton.Bind(IsEnabledProperty, new Binding("IsTemplifiedLocationEnabled"));
        // The tooltip is custom content made of two TextBlocks, so each gets the ToolTipForeground
        // brush dynamically to keep the text readable against the tooltip theme.
        var refreshLocationsTip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        var refreshTipText = new TextBlock { Text = "Refresh" };
        refreshTipText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ToolTipForeground"));
        refreshLocationsTip.Children.Add(refreshTipText);
        var locationsTipText = new TextBlock { Text = "locations" };
        locationsTipText.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("ToolTipForeground"));
        refreshLocationsTip.Children.Add(locationsTipText);
        ToolTip.SetTip(refreshLocationsButton, refreshLocationsTip);
        templifiedGrid.Children.Add(refreshLocationsButton);

        // Print queue
        var printQueueBox = new HeaderedContentControl { VerticalAlignment = VerticalAlignment.Stretch };
        Grid.SetRow(printQueueBox, 2);
        printQueueBox.Classes.Add("NoPadding");
        printQueueBox.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension("GroupBox"));
        mainGrid.Children.Add(printQueueBox);

        var printQueueHeader = new Grid { Height = 55, Margin = new Thickness(10, 0, 10, 0) };
        var printQueueTitle = CreateTitle(view, "Print Queue");
        printQueueTitle.VerticalAlignment = VerticalAlignment.Center;
        printQueueHeader.Children.Add(printQueueTitle);
        printQueueBox.Header = printQueueHeader;

        // Columns are declared by hand (AutoGenerateColumns is off), and IsReadOnly disables cell
        // editing, so all row interaction goes through the controls inside the templates.
        var printQueueGrid = new DataGrid
        {
            Padding = new Thickness(0),
            MinHeight = 250,
            IsReadOnly = true,
            AutoGenerateColumns = false,
            CanUserResizeColumns = true,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            BorderThickness = new Thickness(0)
        };
        printQueueGrid.Bind(DataGrid.ItemsSourceProperty, new Binding("AutoPrintOrderStatusRows"));
        SetStaticResource(view, printQueueGrid, TemplatedControl.BorderBrushProperty, "SemiGrey1");
        // This style is added to the grid's own Styles, so it affects only this grid's column
        // headers. The SemiGrey4 foreground is resolved once while the style is being built.
        printQueueGrid.Styles.Add(new Style(x => x.OfType<DataGridColumnHeader>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(TemplatedControl.ForegroundProperty, FindStaticResource(view, "SemiGrey4")),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 2, 10, 2)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Left),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.FontSizeProperty, 14d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        // Width allocation: the fixed columns take 100 + 80 = 180, and the star columns split the
        // rest 2:1. For example, at 780 wide, 600 remain, so Order gets 400 and Status gets 200.
        printQueueGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Order",
            Width = new DataGridLength(2, DataGridLengthUnitType.Star),
            CellTemplate = CreateRowTemplate(() => ResourceBuilders.OrderCell(serviceProvider))
        });
        printQueueGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Status",
            Width = new DataGridLength(1, DataGridLengthUnitType.Star),
            CellTemplate = CreateRowTemplate(() => ResourceBuilders.StatusBadgeCell(serviceProvider))
        });
        printQueueGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Time",
            Width = new DataGridLength(100),
            CellTemplate = CreateRowTemplate(() => ResourceBuilders.TimeCell(serviceProvider))
        });
        printQueueGrid.Columns.Add(new DataGridTemplateColumn
        {
            Header = "",
            Width = new DataGridLength(80),
            CellTemplate = CreateRowTemplate(() => ResourceBuilders.ActionsCell(serviceProvider))
        });
        printQueueBox.Content = printQueueGrid;

        // Overlay for child content
        var childContentGrid = new Grid
        {
            Name = "childContentGrid",
            ZIndex = 100,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        nameScope.Register("childContentGrid", childContentGrid);
        childContentGrid.Bind(IsVisibleProperty, new Binding("IsChildContentVisible"));
        rootGrid.Children.Add(childContentGrid);

        // The opaque white background hides the main layout underneath while the overlay is
        // visible. The transition animates any change of this border's Opacity over 200 ms.
        var childContentBorder = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ZIndex = 100,
            Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(200)
                }
            }
        };
        childContentBorder.Bind(IsVisibleProperty, new Binding("IsChildContentVisible"));
        childContentGrid.Children.Add(childContentBorder);

        var childContent = new ContentControl
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Whatever object MainEventListContent holds is shown here, either directly as a control
        // or through a matching data template.
        childContent.Bind(ContentControl.ContentProperty, new Binding("MainEventListContent"));
        childContentBorder.Child = childContent;

        // Attaching and then completing the scope makes the three registered names resolvable from
        // the view and closes the scope to further registrations.
        NameScope.SetNameScope(view, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Adds view-level styles keyed on style classes and template part names. Template() steps
    /// reach into a control's own template, so these selectors match only if that template contains
    /// parts of the given type and name; otherwise they simply apply to nothing.
    /// </summary>
    private static void AddStyles(AutoPrintView view)
    {
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("sourceLogo"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 38d),
                new Setter(Layoutable.HeightProperty, 38d),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(2)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
            }
        });
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("statusBadge"))
        {
            Setters =
            {
                new Setter(Border.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 5, 10, 5)),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
                new Setter(Layoutable.MarginProperty, new Thickness(12, 0, 0, 0))
            }
        });
        // The box's local Background, BorderBrush and BorderThickness are set on the control
        // itself. This style targets the border inside its template so the drawn frame uses the
        // same values.
        view.Styles.Add(new Style(x => x.OfType<MultiAutoCompleteBox>().Class("AutoPrintInput").Template().OfType<Border>().Name("PART_RootBorder"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(0xFFFFFFFF)),
                new Setter(Border.BorderBrushProperty, FindStaticResource(view, "SemiGrey1")),
                new Setter(Border.BorderThicknessProperty, new Thickness(0.5))
            }
        });
        // The drop-down opens below the box, aligned to its left edge. SlideX and SlideY let it
        // shift to stay on screen rather than being clipped.
        view.Styles.Add(new Style(x => x.OfType<MultiAutoCompleteBox>().Class("AutoPrintInput").Template().OfType<Popup>().Name("PART_Popup"))
        {
            Setters =
            {
                new Setter(Popup.PlacementProperty, PlacementMode.BottomEdgeAlignedLeft),
                new Setter(Popup.PlacementConstraintAdjustmentProperty, PopupPositionerConstraintAdjustment.SlideX | PopupPositionerConstraintAdjustment.SlideY),
                new Setter(Popup.HorizontalOffsetProperty, 0d)
            }
        });
        view.Styles.Add(new Style(x => x.OfType<MultiAutoCompleteBox>().Class("AutoPrintInput").Template().OfType<Popup>().Name("PART_Popup").Template().OfType<Border>())
        {
            Setters =
            {
                new Setter(Layoutable.MarginProperty, new Thickness(0)),
                new Setter(Layoutable.MinWidthProperty, 550d)
            }
        });
        // The list keeps a minimum width of 550 so the drop-down is at least that wide even when
        // the box is narrower.
        view.Styles.Add(new Style(x => x.OfType<MultiAutoCompleteBox>().Class("AutoPrintInput").Template().OfType<ListBox>().Name("PART_SelectingItemsControl"))
        {
            Setters =
            {
                new Setter(Layoutable.MinWidthProperty, 550d),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        view.Styles.Add(new Style(x => x.OfType<MultiAutoCompleteBox>().Class("AutoPrintInput").Template().OfType<MultiComboBoxSelectedItemList>().Name("PART_SelectedItemsControl"))
        {
            Setters =
            {
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top)
            }
        });
        // Selected items appear as ClosableTag chips inside the selected-items list's template;
        // this gives them a light fill and a fully transparent border.
        view.Styles.Add(new Style(x => x.OfType<MultiAutoCompleteBox>().Class("AutoPrintInput").Template().OfType<MultiComboBoxSelectedItemList>().Template().OfType<ClosableTag>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFF2F5F9)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFF))
            }
        });
        // Same setters as the previous style, but matching any ClosableTag descendant of the box
        // instead of only those reached through the template path.
        view.Styles.Add(new Style(x => x.OfType<MultiAutoCompleteBox>().Class("AutoPrintInput").Descendant().OfType<ClosableTag>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFF2F5F9)),
                new Setter(TemplatedControl.BorderBrushProperty, new ImmutableSolidColorBrush(0x00FFFFFF))
            }
        });
        // Applies only to combo boxes with the "AutoPrintTemplified" class, which
        // CreateTemplifiedComboBox adds, fixing their drop-down at 550 wide below the box.
        view.Styles.Add(new Style(x => x.OfType<ComboBox>().Class("AutoPrintTemplified").Template().OfType<Popup>().Name("PART_Popup"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 550d),
                new Setter(Layoutable.MinWidthProperty, 550d),
                new Setter(Popup.PlacementProperty, PlacementMode.BottomEdgeAlignedLeft),
                new Setter(Popup.PlacementConstraintAdjustmentProperty, PopupPositionerConstraintAdjustment.SlideX | PopupPositionerConstraintAdjustment.SlideY),
                new Setter(Popup.HorizontalOffsetProperty, 0d)
            }
        });
    }

    /// <summary>
    /// Looks the key up on the view first, so keys added to its own Resources win, and falls back
    /// to the current Application. It returns null if neither has the key or no Application exists.
    /// The result is a one-time snapshot, not a live reference.
    /// </summary>
    private static object? FindStaticResource(AutoPrintView view, object key)
    {
        if (view.TryFindResource(key, out var value))
            return value;
        if (Application.Current is { } application && application.TryFindResource(key, out value))
            return value;
        return null;
    }

    /// <summary>
    /// Copies the resolved value onto the property once; a missing key sets the property to null.
    /// </summary>
    private static void SetStaticResource(AutoPrintView view, AvaloniaObject target, AvaloniaProperty property, object key)
    {
        target.SetValue(property, FindStaticResource(view, key));
    }

    /// <summary>
    /// White card with a 1-unit border and 8-unit corner radius. The border brush comes from the
    /// BorderCardBorderBrush resource at creation time.
    /// </summary>
    private static Border CreateCard(AutoPrintView view)
    {
        var card = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8)
        };
        SetStaticResource(view, card, Border.BorderBrushProperty, "BorderCardBorderBrush");
        return card;
    }

    /// <summary>
    /// Width, Height and FontSize all take the same size, so the glyph fills a square box; for
    /// example, size 16 gives a 16×16 icon with a 16-point glyph.
    /// </summary>
    private static Icon CreateIcon(string value, double size)
    {
        return new Icon
        {
            Value = value,
            Width = size,
            Height = size,
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// A 10-unit filled circle whose colour comes from the given brush key.
    /// </summary>
    private static Icon CreateStatusDot(AutoPrintView view, string foregroundKey)
    {
        var dot = CreateIcon("fas fa-circle", 10);
        SetStaticResource(view, dot, TemplatedControl.ForegroundProperty, foregroundKey);
        return dot;
    }

    private static TextBlock CreateStatusText(AutoPrintView view, string text, string foregroundKey)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        SetStaticResource(view, textBlock, TextBlock.ForegroundProperty, foregroundKey);
        return textBlock;
    }

    /// <summary>
    /// The H5 class and the TitleTextBlock theme together set the title's look. The theme is
    /// resolved statically here, unlike the buttons, which bind theirs dynamically.
    /// </summary>
    private static TextBlock CreateTitle(AutoPrintView view, string text)
    {
        var title = new TextBlock { Text = text };
        title.Classes.Add("H5");
        SetStaticResource(view, title, StyledElement.ThemeProperty, "TitleTextBlock");
        return title;
    }

    private static TextBlock CreateSectionLabel(AutoPrintView view, string text)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold
        };
        SetStaticResource(view, label, TextBlock.ForegroundProperty, "SemiGrey5");
        return label;
    }

    private static Border CreateSourceLogo(string imageUri, string enabledPath, IValueConverter? opacityConverter)
    {
        var logo = new Border
        {
            Child = new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri(imageUri))),
                Stretch = Stretch.Uniform
            }
        };
        logo.Classes.Add("sourceLogo");
        logo.Bind(OpacityProperty, new Binding(enabledPath) { Converter = opacityConverter });
        return logo;
    }

    /// <summary>
    /// The label and the toggle bind to the same path. Flipping the toggle writes the value back
    /// two-way, and the label then re-renders through the converter. The fixed label width of 34
    /// keeps the toggle from shifting when the text changes.
    /// </summary>
    private static StackPanel CreateSourceSwitch(AutoPrintView view, string enabledPath, IValueConverter? textConverter)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 6
        };

        var stateText = new TextBlock
        {
            Width = 34,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        stateText.Bind(TextBlock.TextProperty, new Binding(enabledPath) { Converter = textConverter });
        SetStaticResource(view, stateText, TextBlock.ForegroundProperty, "SemiGrey5");
        panel.Children.Add(stateText);

        var toggle = new ToggleSwitch
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        toggle.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension("SimpleToggleSwitch"));
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(enabledPath) { Mode = BindingMode.TwoWay });
        panel.Children.Add(toggle);

        return panel;
    }

    /// <summary>
    /// Adds the "AutoPrintTemplified" class that the popup style in AddStyles matches on. The
    /// border brush is resolved once from SemiGrey1.
    /// </summary>
    private static ComboBox CreateTemplifiedComboBox(AutoPrintView view, Thickness margin)
    {
        var comboBox = new ComboBox
        {
            Height = 40,
            Margin = margin,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new ImmutableSolidColorBrush(0xFFFFFFFF),
            BorderThickness = new Thickness(0.5)
        };
        comboBox.Classes.Add("AutoPrintTemplified");
        comboBox.Classes.Add("Medium");
        SetStaticResource(view, comboBox, TemplatedControl.BorderBrushProperty, "SemiGrey1");
        return comboBox;
    }

    /// <summary>
    /// A 40×40 icon-only button with zero padding around a 16-unit icon. The command is bound by
    /// path against the DataContext; tooltips and enable state are left to the caller.
    /// </summary>
    private static Button CreateRefreshButton(string commandPath, Thickness margin)
    {
        var button = new Button
        {
            Width = 40,
            Height = 40,
            Padding = new Thickness(0),
            Margin = margin,
            VerticalAlignment = VerticalAlignment.Center,
            Content = CreateIcon("fas fa-arrows-rotate", 16)
        };
        button.Classes.Add("Btn");
        button.Classes.Add("Medium");
        button.Classes.Add("Tertiary");
        button.Bind(StyledElement.ThemeProperty, new DynamicResourceExtension("OutlineButton"));
        button.Bind(Button.CommandProperty, new Binding(commandPath));
        return button;
    }

    /// <summary>
    /// The template matches AutoPrintOrderStatusRow items and calls build for each cell it creates,
    /// so every row gets its own control. Because the cell's DataContext is the row, bindings
    /// inside the built control resolve against that row.
    /// </summary>
    private static IDataTemplate CreateRowTemplate(Func<object> build)
    {
        return new FuncDataTemplate<AutoPrintOrderStatusRow>((_, _) => (Control)build());
    }
}
