/*
 * Builds the tab's whole control tree in code and binds it by property name to the DataContext.
 * The layout has a data-file group, a filter group, a player-edit group, a hot-folder card and a
 * busy overlay. In the data-file group, the source-mode combo sits beside three event rows, and
 * each row's visibility follows its own source flag. The small Create helpers give repeated pieces
 * the same styling. Controls that need names are registered in one NameScope, which is attached
 * and completed only after every control exists.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Xaml.Interactivity;
using DalveTro.Behaviors;
using DalveTro.Converters;
using DalveTro.Models;
using Projektanker.Icons.Avalonia;

namespace DalveTro;

public partial class TetherPlayerTabView : UserControl
{
    // The named controls that the handlers use, as an .axaml's x:Name would declare them.
    private TextBlock topHeader;
    /// <summary>
    /// Assigned only inside InitializeComponent, so they are unset until it has run.
    /// </summary>
    private ComboBox comboDataSource;
    private TextBox textBoxPhotoGrapher;
    private Button btnPairStation;
    private Button btnBrowseLocalCsv;
    private Button btnRefreshMainEventPlayers;
    private TextBox textBoxJersey;
    private ToggleSwitch toggleFileWatcher;

    /// <summary>
    /// Converters are put into Resources first because the bindings further down fetch them with
    /// Resources[...], which would fail earlier. The overlay is added to rootGrid after mainPanel
    /// and gets ZIndex 15, so it draws over the groups.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        IsHitTestVisible = true;
        Resources.Add("PairStatusToBrushConverter", new PairStatusToBrushConverter());
        Resources.Add("DataSourceModeDisplayConverter", new DataSourceModeDisplayConverter());

        var rootGrid = new Grid();
        Content = rootGrid;

        var mainPanel = new StackPanel();
        rootGrid.Children.Add(mainPanel);

        // Data file group
        var dataFileGroup = CreateGroupBox();
        mainPanel.Children.Add(dataFileGroup);

        var dataFileHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        dataFileGroup.Header = dataFileHeader;

        topHeader = CreateTitle("Data File");
        topHeader.Name = "topHeader";
        topHeader.Focusable = true;
        topHeader.IsTabStop = false;
        nameScope.Register("topHeader", topHeader);
        dataFileHeader.Children.Add(topHeader);

        comboDataSource = new ComboBox
        {
            Name = "comboDataSource",
            Width = 190,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildDataSourceModeItem())
        };
        nameScope.Register("comboDataSource", comboDataSource);
        Grid.SetColumn(comboDataSource, 1);
        comboDataSource[!InputElement.IsEnabledProperty] = new Binding("!IsBusy");
        comboDataSource[!ItemsControl.ItemsSourceProperty] = new Binding("DataSourceModes");
        comboDataSource[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedDataSourceMode") { Mode = BindingMode.TwoWay };
        dataFileHeader.Children.Add(comboDataSource);

        var dataFilePanel = new StackPanel();
        dataFileGroup.Content = dataFilePanel;

        // Photographer number and station pairing
        var photographerHeader = CreateLabelHeader("Photographer Number", new Thickness(10, 1, 10, 1));
        dataFilePanel.Children.Add(photographerHeader);

        var photographerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 5 };
        photographerHeader.Content = photographerGrid;

        textBoxPhotoGrapher = new TextBox
        {
            Name = "textBoxPhotoGrapher",
            MaxLength = 4,
            Margin = new Thickness(0)
        };
        nameScope.Register("textBoxPhotoGrapher", textBoxPhotoGrapher);
        textBoxPhotoGrapher.Classes.Add("Normal");
        textBoxPhotoGrapher.Classes.Add("ClearButton");
        textBoxPhotoGrapher[!TextBox.TextProperty] = new Binding("PhotographerNumber");
        Interaction.GetBehaviors(textBoxPhotoGrapher).Add(new DigitOnlyTextBoxBehavior());
        Interaction.GetBehaviors(textBoxPhotoGrapher).Add(new TextBoxLengthInvalidBehavior
        {
            MinLength = 3,
            MaxLength = 4,
            IsNumbersOnly = true,
            IsRequired = true
        });
        photographerGrid.Children.Add(textBoxPhotoGrapher);

        btnPairStation = new Button
        {
            Name = "btnPairStation",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 1, 5, 1)
        };
        nameScope.Register("btnPairStation", btnPairStation);
        Grid.SetColumn(btnPairStation, 1);
        btnPairStation[!InputElement.IsEnabledProperty] = new Binding("!IsBusy");
        btnPairStation[!StyledElement.ThemeProperty] = new DynamicResourceExtension("OutlineButton");
        btnPairStation.Click += PairStationButton_Click;
        btnPairStation.Classes.Add("Btn");
        btnPairStation.Classes.Add("Medium");
        btnPairStation.Classes.Add("Tertiary");

        var pairFlyoutBorder = new Border
        {
            Padding = new Thickness(12),
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0.5)
        };
        var pairFlyout = new Flyout { Placement = PlacementMode.Right, Content = pairFlyoutBorder };

        var pairFlyoutPanel = new StackPanel { Spacing = 10, Width = 260 };
        pairFlyoutBorder.Child = pairFlyoutPanel;

        var pairQrImage = new Avalonia.Controls.Image
        {
            Width = 240,
            Height = 240,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        pairQrImage[!Avalonia.Controls.Image.SourceProperty] = new Binding("StationIdQrCode");
        pairFlyoutPanel.Children.Add(pairQrImage);

        var stationInfoGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
            ColumnSpacing = 8,
            RowSpacing = 6
        };
        pairFlyoutPanel.Children.Add(stationInfoGrid);

        var stationIdLabel = new TextBlock { Text = "StationId (Queue):", HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetRow(stationIdLabel, 0);
        Grid.SetColumn(stationIdLabel, 0);
        stationInfoGrid.Children.Add(stationIdLabel);

        var stationIdValue = new TextBlock { FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetRow(stationIdValue, 0);
        Grid.SetColumn(stationIdValue, 1);
        stationIdValue[!TextBlock.TextProperty] = new Binding("StationId");
        stationInfoGrid.Children.Add(stationIdValue);

        var studioNameLabel = new TextBlock { Text = "Studio Name:", HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetRow(studioNameLabel, 1);
        Grid.SetColumn(studioNameLabel, 0);
        stationInfoGrid.Children.Add(studioNameLabel);

        var stationNameLink = new HyperlinkButton { FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Left };
        Grid.SetRow(stationNameLink, 1);
        Grid.SetColumn(stationNameLink, 1);
        stationNameLink[!ContentControl.ContentProperty] = new Binding("StationDisplayName");
        stationNameLink.Click += StationDisplayName_Click;
        stationInfoGrid.Children.Add(stationNameLink);

        var pairedWithLabel = new TextBlock
        {
            Text = "Paired with:",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetRow(pairedWithLabel, 2);
        Grid.SetColumn(pairedWithLabel, 0);
        stationInfoGrid.Children.Add(pairedWithLabel);

        var pairedWithValue = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            TextWrapping = TextWrapping.Wrap
        };
        Grid.SetRow(pairedWithValue, 2);
        Grid.SetColumn(pairedWithValue, 1);
        pairedWithValue[!TextBlock.TextProperty] = new Binding("PairedWebClientName");
        stationInfoGrid.Children.Add(pairedWithValue);

        FlyoutBase.SetAttachedFlyout(btnPairStation, pairFlyout);

        var pairButtonContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        btnPairStation.Content = pairButtonContent;

        var pairStatusDot = new Ellipse { Width = 10, Height = 10 };
        pairStatusDot[!Shape.FillProperty] = new Binding("CurrentPairStatus")
        {
            Converter = (IValueConverter)Resources["PairStatusToBrushConverter"]!
        };
        pairButtonContent.Children.Add(pairStatusDot);
        pairButtonContent.Children.Add(new TextBlock { Text = "Pair Station", VerticalAlignment = VerticalAlignment.Center });

        photographerGrid.Children.Add(btnPairStation);

        // Online sheet source
        var headerGoogleSheetSource = CreateLabelHeader("Event", new Thickness(10, 1, 10, 10));
        headerGoogleSheetSource.Name = "headerGoogleSheetSource";
        nameScope.Register("headerGoogleSheetSource", headerGoogleSheetSource);
        headerGoogleSheetSource[!InputElement.IsEnabledProperty] = new Binding("!IsBusy");
        headerGoogleSheetSource[!Visual.IsVisibleProperty] = new Binding("IsGoogleSheetsSource");
        dataFilePanel.Children.Add(headerGoogleSheetSource);

        var googleSheetGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 5 };
        headerGoogleSheetSource.Content = googleSheetGrid;

        var comboSheetEvent = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildSheetEventItem())
        };
        comboSheetEvent.Classes.Add("Medium");
        comboSheetEvent[!ItemsControl.ItemsSourceProperty] = new Binding("GoogleSheetsCollection");
        comboSheetEvent[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedGoogleSheet") { Mode = BindingMode.TwoWay };
        googleSheetGrid.Children.Add(comboSheetEvent);

        var btnRefreshGoogleSheetData = CreateIconButton("fas fa-sync");
        btnRefreshGoogleSheetData.Name = "btnRefreshGoogleSheetData";
        nameScope.Register("btnRefreshGoogleSheetData", btnRefreshGoogleSheetData);
        btnRefreshGoogleSheetData[!Button.CommandProperty] = new Binding("RefreshGoogleSheetDataCommand");
        ToolTip.SetTip(btnRefreshGoogleSheetData, "Refresh data from sheet");
        googleSheetGrid.Children.Add(btnRefreshGoogleSheetData);

        // Local CSV source
        var headerLocalCsvSource = CreateLabelHeader("Event", new Thickness(10, 1, 10, 10));
        headerLocalCsvSource.Name = "headerLocalCsvSource";
        nameScope.Register("headerLocalCsvSource", headerLocalCsvSource);
        headerLocalCsvSource[!InputElement.IsEnabledProperty] = new Binding("!IsBusy");
        headerLocalCsvSource[!Visual.IsVisibleProperty] = new Binding("IsLocalCsvSource");
        dataFilePanel.Children.Add(headerLocalCsvSource);

        var localCsvGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 5 };
        headerLocalCsvSource.Content = localCsvGrid;

        var localCsvPath = new TextBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsReadOnly = true,
            FontSize = 12,
            FontWeight = FontWeight.Normal,
            Margin = new Thickness(0)
        };
        localCsvPath.Classes.Add("Normal");
        localCsvPath[!TextBox.TextProperty] = new Binding("LocalCsvFile");
        localCsvGrid.Children.Add(localCsvPath);

        btnBrowseLocalCsv = CreateIconButton("fas fa-upload");
        btnBrowseLocalCsv.Name = "btnBrowseLocalCsv";
        nameScope.Register("btnBrowseLocalCsv", btnBrowseLocalCsv);
        localCsvGrid.Children.Add(btnBrowseLocalCsv);

        // Main event source
        var headerMainEventSource = CreateLabelHeader("Event", new Thickness(10, 1, 10, 10));
        headerMainEventSource.Name = "headerMainEventSource";
        nameScope.Register("headerMainEventSource", headerMainEventSource);
        headerMainEventSource[!InputElement.IsEnabledProperty] = new Binding("!IsBusy");
        headerMainEventSource[!Visual.IsVisibleProperty] = new Binding("IsMainEventSource");
        dataFilePanel.Children.Add(headerMainEventSource);

        var mainEventGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 5 };
        headerMainEventSource.Content = mainEventGrid;

        var comboMainEventSource = new ComboBox
        {
            Name = "comboMainEventSource",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            PlaceholderForeground = (IBrush?)FindStaticResource("SemiGrey4"),
            PlaceholderText = "Select a Main Event",
            Margin = new Thickness(0),
            ItemTemplate = new FuncDataTemplate<MainEvents>((_, _) => BuildMainEventItem())
        };
        nameScope.Register("comboMainEventSource", comboMainEventSource);
        comboMainEventSource[!ItemsControl.ItemsSourceProperty] = new Binding("MainEventsCollection");
        comboMainEventSource[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedMainEventSource") { Mode = BindingMode.TwoWay };
        comboMainEventSource.Classes.Add("Medium");
        var mainEventPopupStyle = new Style(x => x.OfType<ComboBox>().Template().OfType<Popup>().Name("PART_Popup"));
        mainEventPopupStyle.Setters.Add(new Setter(Layoutable.MinWidthProperty, 550d));
        mainEventPopupStyle.Setters.Add(new Setter(Popup.PlacementProperty, PlacementMode.BottomEdgeAlignedLeft));
        comboMainEventSource.Styles.Add(mainEventPopupStyle);
        mainEventGrid.Children.Add(comboMainEventSource);

        btnRefreshMainEventPlayers = CreateIconButton("fas fa-sync");
        btnRefreshMainEventPlayers.Name = "btnRefreshMainEventPlayers";
        nameScope.Register("btnRefreshMainEventPlayers", btnRefreshMainEventPlayers);
        ToolTip.SetTip(btnRefreshMainEventPlayers, "Reload players from selected main event");
        mainEventGrid.Children.Add(btnRefreshMainEventPlayers);

        // Filter and search group
        var filterGroup = CreateGroupBox();
        mainPanel.Children.Add(filterGroup);

        var filterHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        filterGroup.Header = filterHeader;
        filterHeader.Children.Add(CreateTitle("Filter & Search "));

        var flattenToggle = new ToggleSwitch
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5),
            OnContent = "Flatten player list",
            OffContent = "Flatten player list"
        };
        flattenToggle[!InputElement.IsEnabledProperty] = new Binding("HasLoadedPlayers");
        Grid.SetColumn(flattenToggle, 1);
        TextElement.SetFontWeight(flattenToggle, FontWeight.Normal);
        flattenToggle[!ToggleButton.IsCheckedProperty] = new Binding("FlattenPlayerList");
        filterHeader.Children.Add(flattenToggle);

        var filterPanel = new StackPanel();
        filterPanel[!InputElement.IsEnabledProperty] = new Binding("HasLoadedPlayers");
        filterGroup.Content = filterPanel;

        var ageGroupHeader = CreateLabelHeader("Age Group", new Thickness(10, 1, 10, 1));
        ageGroupHeader[!InputElement.IsEnabledProperty] = new Binding("!FlattenPlayerList");
        filterPanel.Children.Add(ageGroupHeader);

        var comboAgeGroup = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0) };
        comboAgeGroup[!ItemsControl.ItemsSourceProperty] = new Binding("AgeGroupCollection");
        comboAgeGroup[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedAgeGroup");
        comboAgeGroup.Classes.Add("Medium");
        ageGroupHeader.Content = comboAgeGroup;

        var teamFilterHeader = CreateLabelHeader("Team", new Thickness(10, 1, 10, 1));
        teamFilterHeader[!InputElement.IsEnabledProperty] = new Binding("!FlattenPlayerList");
        filterPanel.Children.Add(teamFilterHeader);

        var teamFilterGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 5 };
        teamFilterHeader.Content = teamFilterGrid;

        var comboTeam = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0) };
        comboTeam[!ItemsControl.ItemsSourceProperty] = new Binding("TeamCollection");
        comboTeam[!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedTeam");
        comboTeam.Classes.Add("Medium");
        teamFilterGrid.Children.Add(comboTeam);

        var btnEditTeam = CreateIconButton("fas fa-edit");
        btnEditTeam[!Button.CommandProperty] = new Binding("EditTeamNameCommand");
        teamFilterGrid.Children.Add(btnEditTeam);

        var searchHeader = CreateLabelHeader("Search by Barcode or Last Name", new Thickness(10, 1, 10, 10));
        filterPanel.Children.Add(searchHeader);

        var searchBox = new TextBox
        {
            Watermark = "Search",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0)
        };
        searchBox.Classes.Add("Normal");
        searchBox[!TextBox.TextProperty] = new Binding("SearchText");
        searchHeader.Content = searchBox;

        // Player data group
        var playerGroup = CreateGroupBox();
        mainPanel.Children.Add(playerGroup);

        var playerHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        playerGroup.Header = playerHeader;
        playerHeader.Children.Add(CreateTitle("Player Data"));

        var btnSaveChanges = new Button { Margin = new Thickness(10, 5, 10, 5), Content = "Save Changes" };
        Grid.SetColumn(btnSaveChanges, 1);
        btnSaveChanges[!InputElement.IsEnabledProperty] = new Binding("IsSaveEnabled");
        btnSaveChanges[!StyledElement.ThemeProperty] = new DynamicResourceExtension("SolidButton");
        btnSaveChanges.Classes.Add("Btn");
        btnSaveChanges.Classes.Add("Small");
        btnSaveChanges.Classes.Add("Success");
        btnSaveChanges[!Button.CommandProperty] = new Binding("SaveSelectedPlayerChangesCommand");
        playerHeader.Children.Add(btnSaveChanges);

        var playerGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("5*,5*")
        };
        playerGrid[!InputElement.IsEnabledProperty] = new Binding("IsAnyPlayerSelected");
        playerGroup.Content = playerGrid;

        var barcodePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Margin = new Thickness(10, 5, 10, 5)
        };
        Grid.SetRow(barcodePanel, 0);
        Grid.SetColumnSpan(barcodePanel, 2);
        barcodePanel.Children.Add(new TextBlock { Text = "Barcode:", FontSize = 14 });
        var barcodeValue = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold };
        barcodeValue[!TextBlock.TextProperty] = new Binding("EditBarcode") { Mode = BindingMode.OneWay };
        barcodePanel.Children.Add(barcodeValue);
        playerGrid.Children.Add(barcodePanel);

        var lastNameHeader = CreateLabelHeader("Last Name", new Thickness(10, 1, 5, 1));
        Grid.SetRow(lastNameHeader, 1);
        Grid.SetColumn(lastNameHeader, 0);
        var lastNameBox = CreatePlayerTextBox("EditLastName", 14);
        AddRequiredBehavior(lastNameBox, false);
        lastNameHeader.Content = lastNameBox;
        playerGrid.Children.Add(lastNameHeader);

        var firstNameHeader = CreateLabelHeader("First Name", new Thickness(5, 1, 10, 1));
        Grid.SetRow(firstNameHeader, 1);
        Grid.SetColumn(firstNameHeader, 1);
        var firstNameBox = CreatePlayerTextBox("EditFirstName", 14);
        AddRequiredBehavior(firstNameBox, false);
        firstNameHeader.Content = firstNameBox;
        playerGrid.Children.Add(firstNameHeader);

        var ageHeader = CreateLabelHeader("Age", new Thickness(10, 1, 5, 1));
        Grid.SetRow(ageHeader, 2);
        Grid.SetColumn(ageHeader, 0);
        ageHeader.Content = CreatePlayerTextBox("EditAgeGroup", 14);
        playerGrid.Children.Add(ageHeader);

        var teamHeader = CreateLabelHeader("Team", new Thickness(5, 1, 10, 1));
        Grid.SetRow(teamHeader, 2);
        Grid.SetColumn(teamHeader, 1);
        teamHeader.Content = CreatePlayerTextBox("EditTeam", 14);
        playerGrid.Children.Add(teamHeader);

        var jerseyHeader = CreateLabelHeader("Jersey", new Thickness(10, 1, 5, 10));
        Grid.SetRow(jerseyHeader, 3);
        Grid.SetColumn(jerseyHeader, 0);
        textBoxJersey = CreatePlayerTextBox("EditJerseyNumber", 24);
        textBoxJersey.Name = "textBoxJersey";
        textBoxJersey.FontWeight = FontWeight.Bold;
        nameScope.Register("textBoxJersey", textBoxJersey);
        AddRequiredBehavior(textBoxJersey, true);
        jerseyHeader.Content = textBoxJersey;
        playerGrid.Children.Add(jerseyHeader);

        // Hot folder card
        var hotFolderCard = new Border
        {
            Theme = (ControlTheme?)FindStaticResource("CardBorder"),
            Margin = new Thickness(0, 5, 0, 0),
            Padding = new Thickness(0)
        };
        mainPanel.Children.Add(hotFolderCard);

        var hotFolderGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(10, 8, 10, 8)
        };
        hotFolderCard.Child = hotFolderGrid;

        toggleFileWatcher = new ToggleSwitch
        {
            Name = "toggleFileWatcher",
            IsTabStop = false,
            Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
            OnContent = "Monitoring Hot Folder",
            OffContent = "Not Monitoring Hot Folder"
        };
        nameScope.Register("toggleFileWatcher", toggleFileWatcher);
        toggleFileWatcher[!ToggleButton.IsCheckedProperty] = new Binding("IsWatchingFiles") { Mode = BindingMode.OneWay };
        Grid.SetColumn(toggleFileWatcher, 0);
        toggleFileWatcher[!ToolTip.TipProperty] = new Binding("HotFolderPath")
        {
            StringFormat = "Hot folder: {0}",
            TargetNullValue = "Hot folder: (not set)"
        };
        hotFolderGrid.Children.Add(toggleFileWatcher);

        var photoNumberPanel = new StackPanel { Spacing = 2, Orientation = Orientation.Horizontal };
        Grid.SetColumn(photoNumberPanel, 1);
        photoNumberPanel.Children.Add(new TextBlock { Text = "Photo Number:", FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        var photoNumberValue = new TextBlock { FontSize = 14, FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        photoNumberValue[!TextBlock.TextProperty] = new Binding("PhotoNumber");
        photoNumberPanel.Children.Add(photoNumberValue);
        hotFolderGrid.Children.Add(photoNumberPanel);

        // Loading overlay
        var loadingOverlay = new StackPanel
        {
            Spacing = 10,
            ZIndex = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        loadingOverlay[!Visual.IsVisibleProperty] = new Binding("IsBusy");
        rootGrid.Children.Add(loadingOverlay);

        var loadingBorder = new Border
        {
            Margin = new Thickness(15),
            Background = Brushes.White,
            IsHitTestVisible = true,
            CornerRadius = new CornerRadius(8),
            BoxShadow = BoxShadows.Parse("2 4 8 0 #33000000"),
            Padding = new Thickness(25),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetRow(loadingBorder, 0);
        loadingBorder[!Visual.IsVisibleProperty] = new Binding("IsBusy");
        loadingOverlay.Children.Add(loadingBorder);

        var loadingPanel = new StackPanel { Spacing = 10, Orientation = Orientation.Horizontal };
        loadingBorder.Child = loadingPanel;

        var spinner = new SpinnerView
        {
            Margin = new Thickness(0),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        spinner[!SpinnerView.ForegroundProperty] = new DynamicResourceExtension("SemiGreen5");
        spinner[!Visual.IsVisibleProperty] = new Binding("IsBusy");
        spinner[!SpinnerView.IsRunningProperty] = new Binding("IsBusy");
        loadingPanel.Children.Add(spinner);
        loadingPanel.Children.Add(new TextBlock { Text = "Loading...", VerticalAlignment = VerticalAlignment.Center });

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// One data-source mode in the combo, shown through the display converter.
    /// </summary>
    private Control BuildDataSourceModeItem() => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding { Converter = (IValueConverter)Resources["DataSourceModeDisplayConverter"]! }
    };

    /// <summary>
    /// One picked Google sheet (PickItem) by its name.
    /// </summary>
    private static Control BuildSheetEventItem() => new TextBlock { [!TextBlock.TextProperty] = new Binding(nameof(PickItem.Name)) };

    /// <summary>
    /// One main event by its display name, falling back to its name, as the event picker shows it.
    /// </summary>
    private static Control BuildMainEventItem() => new TextBlock
    {
        [!TextBlock.TextProperty] = new MultiBinding
        {
            Bindings = { new Binding(nameof(MainEvents.MainEventDisplayName)), new Binding(nameof(MainEvents.MainEventName)) },
            Converter = new FuncMultiValueConverter<string?, string>(v => v.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty)
        }
    };

    /// <summary>
    /// Searches this control's resources first and then the application's, returning null if
    /// neither has the key. A resource of the wrong type makes the callers' casts throw.
    /// </summary>
    private object? FindStaticResource(string key) =>
        this.TryFindResource(key, out var value) ? value : Application.Current?.FindResource(key);

    private static HeaderedContentControl CreateGroupBox()
    {
        var box = new HeaderedContentControl
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            Margin = new Thickness(0, 5, 0, 0)
        };
        box.Classes.Add("NoPadding");
        // A dynamic resource means the theme updates whenever the GroupBox resource changes,
        // rather than being fixed when the box is created.
        box[!StyledElement.ThemeProperty] = new DynamicResourceExtension("GroupBox");
        return box;
    }

    private static HeaderedContentControl CreateLabelHeader(string header, Thickness margin)
    {
        var box = new HeaderedContentControl
        {
            Header = header,
            FontSize = 9,
            Padding = new Thickness(0),
            Margin = margin
        };
        // The LabelHeader class, together with FontSize 9, is what gives every field label the
        // same small caption look.
        box.Classes.Add("LabelHeader");
        return box;
    }

    private TextBlock CreateTitle(string text)
    {
        var title = new TextBlock { Text = text, Margin = new Thickness(10) };
        title.Classes.Add("H5");
        // The theme is resolved once at creation through FindStaticResource, unlike the group box
        // theme, so later resource changes do not reach it.
        title.Theme = (ControlTheme?)FindStaticResource("TitleTextBlock");
        return title;
    }

    private Button CreateIconButton(string icon)
    {
        var button = new Button
        {
            Width = 40,
            Background = Brushes.White,
            Margin = new Thickness(1, 0, 1, 0),
            BorderThickness = new Thickness(0.5),
            BorderBrush = (IBrush?)FindStaticResource("SemiGrey2"),
            Content = new Icon
            {
                Value = icon,
                FontSize = 16,
                Width = 16,
                Height = 16,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        // Every icon button goes into column 1, which is the Auto column of the "*,Auto" grids its
        // callers build. A new caller must use that layout.
        Grid.SetColumn(button, 1);
        button.Classes.Add("Btn");
        button.Classes.Add("Medium");
        button.Classes.Add("Success");
        return button;
    }

    private static TextBox CreatePlayerTextBox(string path, double fontSize)
    {
        var textBox = new TextBox
        {
            FontSize = fontSize,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0)
        };
        textBox.Classes.Add("Normal");
        // Edits are written back to the named Edit* property, so the text box and the view model
        // stay in step.
        textBox[!TextBox.TextProperty] = new Binding(path) { Mode = BindingMode.TwoWay };
        return textBox;
    }

    private static void AddRequiredBehavior(TextBox textBox, bool focusWhenInvalid)
    {
        // Only the jersey box passes true for focusWhenInvalid; the name boxes pass false.
        var behavior = new RequiredTextBoxBehavior { FocusWhenInvalid = focusWhenInvalid };
        // IsRequired follows IsAnyPlayerSelected, so an empty field is flagged only while a player
        // is selected; the behavior has no DataContext, so both bindings read the textBox's.
        behavior.Bind(RequiredTextBoxBehavior.IsRequiredProperty, new Binding("DataContext.IsAnyPlayerSelected") { Source = textBox });
        // RevalidateOn follows the selected player, so choosing another player gives the behavior
        // a new value to react to.
        behavior.Bind(RequiredTextBoxBehavior.RevalidateOnProperty, new Binding("DataContext.SelectedPlayer") { Source = textBox });
        Interaction.GetBehaviors(textBox).Add(behavior);
    }
}
