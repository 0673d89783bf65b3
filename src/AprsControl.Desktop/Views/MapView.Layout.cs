/*
 * Builds the whole map view in code: a three-column grid with the map panel on the left, a fixed
 * 12-pixel gap, and a station side panel on the right. Every control that other code must reach is
 * created through Named, which sets its Name, registers it in one shared NameScope and hands it
 * back to be stored in a field. Text, tooltips, brushes and font sizes are attached by resource
 * key through BindResource, so they update when the matching resource changes instead of being
 * fixed at construction. Button clicks, combo box selections and pointer input are routed to
 * handler methods subscribed here.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using AprsControl.Data;
using AprsControl.Desktop;
using AprsControl.Core;
using AprsControl.Services;

namespace AprsControl.Desktop.Views;

public partial class MapView : UserControl
{
    /// <summary>
    /// Each of these fields is assigned exactly once, through Named, while the constructor runs the
    /// build methods, so all of them are set before the constructor returns.
    /// </summary>
    private ComboBox PersistenceBox;
    private TextBlock VisibleStationCountText;
    private ComboBox LayerBox;
    private Button DockToggleBtn;
    private TextBlock MapCaptionText;
    private Canvas TileCanvas;
    private Canvas TrackCanvas;
    private Canvas RouteCanvas;
    private Canvas OverlayCanvas;
    private Canvas PopupCanvas;
    private Border LegendOverlay;
    private ToggleButton LegendToggleButton;
    private TextBlock AttribText;
    private TextBlock MessengerCountText;
    private TextBlock HeardCountText;
    private ComboBox ReceiveScopeBox;
    private StackPanel StationListHost;
    private StackPanel StationEmptyState;

    /// <summary>
    /// The constructor builds the entire tree at once, so every field and event subscription exists
    /// before the view can be shown.
    /// </summary>
    public MapView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both outer panels are built and added first, and only then is the scope attached and
    /// completed, so every Named call has finished registering before the scope is sealed. The two
    /// star columns share the width left after the gap, but the right one is clamped to 220–380
    /// pixels. For example, at 1000 pixels the 988 left would split 494/494, and the cap of 380 on
    /// the side panel leaves the extra width to the map. The left column's MinWidth of 240 keeps
    /// the map usable when the window narrows.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        var rootGrid = new Grid();
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 240 });
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12, GridUnitType.Pixel) });
        rootGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MaxWidth = 380, MinWidth = 220 });
        Content = rootGrid;

        rootGrid.Children.Add(BuildMapPanel(scope));
        rootGrid.Children.Add(BuildSidePanel(scope));

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }

    /// <summary>
    /// The map panel goes in grid column 0. Inside, a DockPanel holds the toolbar docked to the top
    /// and, added last, the map host, which fills the remaining space because a DockPanel stretches
    /// its last child.
    /// </summary>
    private Border BuildMapPanel(NameScope scope)
    {
        var mapPanel = new Border
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            ClipToBounds = true
        };
        mapPanel.Classes.Add("panel");
        Grid.SetColumn(mapPanel, 0);

        var mapDock = new DockPanel();
        mapPanel.Child = mapDock;

        var toolbar = new Border { CornerRadius = new CornerRadius(12, 12, 0, 0) };
        toolbar.Classes.Add("toolbar");
        DockPanel.SetDock(toolbar, Dock.Top);
        mapDock.Children.Add(toolbar);

        var toolbarDock = new DockPanel();
        toolbar.Child = toolbarDock;

        // The tool row is docked right and sits inside a horizontally scrolling viewer. When the
        // toolbar is too narrow, the tools scroll rather than being clipped, and the title stack
        // added later takes whatever width is left.
        var toolsScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        DockPanel.SetDock(toolsScroll, Dock.Right);
        toolbarDock.Children.Add(toolsScroll);

        var toolsRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };
        toolsScroll.Content = toolsRow;

        var persistenceLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        persistenceLabel.Classes.Add("caption");
        BindResource(persistenceLabel, TextBlock.TextProperty, "Map.Persistence.Label");
        toolsRow.Children.Add(persistenceLabel);

        // Each item stores a numeric string in Tag, separate from its localized label, so handlers
        // can read the value without parsing displayed text. No item is selected here, so
        // SelectedIndex stays at -1 until something else sets it.
        PersistenceBox = Named(scope, new ComboBox { Width = 112 }, "PersistenceBox");
        PersistenceBox.SelectionChanged += Persistence_Changed;
        BindResource(PersistenceBox, ToolTip.TipProperty, "Map.Persistence.ToolTip");
        PersistenceBox.Items.Add(CreateItem("10", "Map.Persistence.10m"));
        PersistenceBox.Items.Add(CreateItem("30", "Map.Persistence.30m"));
        PersistenceBox.Items.Add(CreateItem("60", "Map.Persistence.1h"));
        PersistenceBox.Items.Add(CreateItem("360", "Map.Persistence.6h"));
        PersistenceBox.Items.Add(CreateItem("720", "Map.Persistence.12h"));
        PersistenceBox.Items.Add(CreateItem("1440", "Map.Persistence.24h"));
        toolsRow.Children.Add(PersistenceBox);

        VisibleStationCountText = Named(scope, new TextBlock { VerticalAlignment = VerticalAlignment.Center }, "VisibleStationCountText");
        VisibleStationCountText.Classes.Add("caption");
        // The count text starts out bound to the zero-stations resource, so it shows a localized
        // value before any count is known.
        BindResource(VisibleStationCountText, TextBlock.TextProperty, "Map.VisibleStations.Zero");
        toolsRow.Children.Add(VisibleStationCountText);

        LayerBox = Named(scope, new ComboBox { Width = 130 }, "LayerBox");
        LayerBox.SelectionChanged += Layer_Changed;
        LayerBox.Items.Add(CreateItem("std", "Map.Layer.Standard"));
        LayerBox.Items.Add(CreateItem("sat", "Map.Layer.Satellite"));
        toolsRow.Children.Add(LayerBox);

        // The content is a minus sign character rather than an ASCII hyphen, so it lines up
        // visually with the plus on the next button.
        var zoomOutButton = new Button { Content = "−" };
        zoomOutButton.Classes.Add("icon");
        zoomOutButton.Click += ZoomOut_Click;
        BindResource(zoomOutButton, ToolTip.TipProperty, "Map.ZoomOut.ToolTip");
        toolsRow.Children.Add(zoomOutButton);

        var zoomInButton = new Button { Content = "+" };
        zoomInButton.Classes.Add("icon");
        zoomInButton.Click += ZoomIn_Click;
        BindResource(zoomInButton, ToolTip.TipProperty, "Map.ZoomIn.ToolTip");
        toolsRow.Children.Add(zoomInButton);

        var recenterButton = new Button { Margin = new Thickness(0) };
        recenterButton.Classes.Add("primary");
        BindResource(recenterButton, ContentControl.ContentProperty, "Map.Center.Button");
        recenterButton.Click += Recenter_Click;
        toolsRow.Children.Add(recenterButton);

        // The dock toggle starts bound to the undock label and tooltip.
        DockToggleBtn = Named(scope, new Button { Margin = new Thickness(0) }, "DockToggleBtn");
        DockToggleBtn.Classes.Add("secondary");
        DockToggleBtn.Click += DockToggle_Click;
        BindResource(DockToggleBtn, ContentControl.ContentProperty, "Shell.Undock");
        BindResource(DockToggleBtn, ToolTip.TipProperty, "Shell.Undock.ToolTip");
        toolsRow.Children.Add(DockToggleBtn);

        // The title stack is added to the toolbar DockPanel after the docked tools, so it fills
        // the left-over width. Its texts trim with an ellipsis instead of pushing the tools out of
        // view.
        var titleStack = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        toolbarDock.Children.Add(titleStack);

        var mapTitle = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        mapTitle.Classes.Add("sectionTitle");
        BindResource(mapTitle, TextBlock.TextProperty, "Map.Title");
        titleStack.Children.Add(mapTitle);

        MapCaptionText = Named(scope, new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis }, "MapCaptionText");
        MapCaptionText.Classes.Add("caption");
        BindResource(MapCaptionText, TextBlock.TextProperty, "Map.Caption");
        titleStack.Children.Add(MapCaptionText);

        mapDock.Children.Add(BuildMapHost(scope));

        return mapPanel;
    }

    /// <summary>
    /// The Panel stacks its children in the order they are added: tiles at the bottom, then track,
    /// route, overlay, popups, legend, legend toggle and attribution on top. Its minimum height is
    /// set to PopupWidth.
    /// </summary>
    private Panel BuildMapHost(NameScope scope)
    {
        var mapHost = new Panel
        {
            ClipToBounds = true,
            MinHeight = PopupWidth,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        // The solid dark background shows wherever no tile content covers the canvas.
        TileCanvas = Named(scope, new Canvas { Background = Brush.Parse("#0A1A24") }, "TileCanvas");
        mapHost.Children.Add(TileCanvas);

        // Track and route canvases never take pointer input, so clicks and drags always reach the
        // overlay handlers above them.
        TrackCanvas = Named(scope, new Canvas { Background = Brush.Parse("#00FFFFFF"), IsHitTestVisible = false }, "TrackCanvas");
        mapHost.Children.Add(TrackCanvas);

        RouteCanvas = Named(scope, new Canvas { Background = Brush.Parse("#00FFFFFF"), IsHitTestVisible = false }, "RouteCanvas");
        mapHost.Children.Add(RouteCanvas);

        // The fully transparent background, rather than none, makes the overlay hit-testable over
        // its whole area, so pointer presses, moves, releases and wheel turns anywhere on the map
        // reach these handlers. The canvases share the host's size, so the overlay's SizeChanged
        // also tracks the size of the map area.
        OverlayCanvas = Named(scope, new Canvas { Background = Brush.Parse("#00FFFFFF") }, "OverlayCanvas");
        OverlayCanvas.SizeChanged += Canvas_SizeChanged;
        OverlayCanvas.PointerPressed += Map_PointerPressed;
        OverlayCanvas.PointerMoved += Map_PointerMoved;
        OverlayCanvas.PointerReleased += Map_PointerReleased;
        OverlayCanvas.PointerWheelChanged += Map_PointerWheel;
        mapHost.Children.Add(OverlayCanvas);

        // With no background, the popup canvas only takes hits on its children. Empty areas let
        // the pointer through to the overlay below.
        PopupCanvas = Named(scope, new Canvas(), "PopupCanvas");
        mapHost.Children.Add(PopupCanvas);

        mapHost.Children.Add(BuildLegend(scope));

        // The toggle sits at the top right with a 10-pixel margin. It is added after the legend,
        // so it draws above it. The legend's 48-pixel top margin places the opened legend just
        // below this button.
        LegendToggleButton = Named(scope, new ToggleButton
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10),
            Padding = new Thickness(10, 5, 10, 5)
        }, "LegendToggleButton");
        BindResource(LegendToggleButton, ContentControl.ContentProperty, "Map.Legend.ToggleClosed");
        LegendToggleButton.Click += LegendToggle_Click;
        BindResource(LegendToggleButton, ToolTip.TipProperty, "Map.Legend.ShowToolTip");
        mapHost.Children.Add(LegendToggleButton);

        // The attribution is not hit-testable, so drags that start on it still reach the overlay.
        AttribText = Named(scope, new TextBlock
        {
            Text = "© OpenStreetMap",
            Foreground = Brush.Parse("#88A0B8"),
            Background = Brush.Parse("#66071018"),
            Padding = new Thickness(5, 2, 5, 2),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 4, 4),
            IsHitTestVisible = false
        }, "AttribText");
        BindResource(AttribText, TextBlock.FontSizeProperty, "FontSizeCaption");
        mapHost.Children.Add(AttribText);

        return mapHost;
    }

    /// <summary>
    /// The legend starts hidden and is capped at 270 by 330 pixels. Past that height, its content
    /// scrolls vertically, while horizontal scrolling is off so long labels wrap instead. The same
    /// instance is stored in LegendOverlay and returned for the host to add.
    /// </summary>
    private Border BuildLegend(NameScope scope)
    {
        LegendOverlay = Named(scope, new Border
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 48, 10, 10),
            MaxWidth = 270,
            MaxHeight = 330,
            Padding = new Thickness(12, 10, 12, 10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            BoxShadow = BoxShadows.Parse("0 4 16 0 #40000000")
        }, "LegendOverlay");
        BindResource(LegendOverlay, Border.BackgroundProperty, "SurfaceElevatedBrush");
        BindResource(LegendOverlay, Border.BorderBrushProperty, "BorderBrush");

        var legendScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        LegendOverlay.Child = legendScroll;

        var legendStack = new StackPanel { Spacing = 7 };
        legendScroll.Content = legendStack;

        var legendTitle = new TextBlock { Margin = new Thickness(0, 0, 0, 2) };
        legendTitle.Classes.Add("label");
        BindResource(legendTitle, TextBlock.TextProperty, "Map.Legend.Title");
        legendStack.Children.Add(legendTitle);

        // The star badge is square, with OwnStationStarSize for both sides, and has a thin yellow
        // border around the centred star glyph.
        var starBadge = new Border
        {
            Width = OwnStationStarSize,
            Height = OwnStationStarSize,
            CornerRadius = new CornerRadius(7),
            Background = Brush.Parse("#04101A"),
            BorderBrush = Brush.Parse("#FFD400"),
            BorderThickness = new Thickness(1.2)
        };
        var star = CreateSymbol("★", "#FFD400", "FontSizeCaption", true);
        star.HorizontalAlignment = HorizontalAlignment.Center;
        star.VerticalAlignment = VerticalAlignment.Center;
        starBadge.Child = star;
        legendStack.Children.Add(CreateLegendRow(starBadge, "Map.Legend.YourStation", false));

        legendStack.Children.Add(CreateLegendRow(
            CreateSymbol("●", "#2BD576", "FontSizeSectionTitle", false), "Map.Legend.HeardStation", false));

        // The messenger symbol layers a 6-pixel white dot centred on a 16-pixel accent-coloured
        // circle. A Grid is used so both ellipses centre in the same cell.
        var messengerSymbol = new Grid { Width = 16, Height = 16 };
        var outerDot = new Ellipse { Width = 16, Height = 16 };
        BindResource(outerDot, Shape.FillProperty, "AccentBrush");
        messengerSymbol.Children.Add(outerDot);
        messengerSymbol.Children.Add(new Ellipse
        {
            Width = 6,
            Height = 6,
            Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Rows whose labels may be long pass true to wrap, and the short labels pass false.
        legendStack.Children.Add(CreateLegendRow(messengerSymbol, "Map.Legend.MessengerStation", true));

        legendStack.Children.Add(CreateLegendRow(
            CreateSymbol("◆", "#F0B429", "FontSizeSectionTitle", false), "Map.Legend.Person", false));

        legendStack.Children.Add(CreateLegendRow(
            CreateSymbol("―", "#00D4FF", "FontSizeSectionTitle", true), "Map.Legend.SelectedRoute", true));

        legendStack.Children.Add(CreateLegendRow(
            CreateSymbol("- - -", "#F0B429", "FontSizeBody", true), "Map.Legend.UnknownDigi", true));

        legendStack.Children.Add(CreateLegendRow(
            CreateSymbol("―", "#FF7AD9", "FontSizeSectionTitle", true), "Map.Legend.MovementTrack", true));

        return LegendOverlay;
    }

    /// <summary>
    /// The side panel goes in grid column 2. Its toolbar is docked to the top and the scrolling
    /// station list, added last, fills the rest.
    /// </summary>
    private Border BuildSidePanel(NameScope scope)
    {
        var sidePanel = new Border
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            ClipToBounds = true
        };
        sidePanel.Classes.Add("panel");
        Grid.SetColumn(sidePanel, 2);

        var sideDock = new DockPanel();
        sidePanel.Child = sideDock;

        var toolbar = new Border { CornerRadius = new CornerRadius(12, 12, 0, 0) };
        toolbar.Classes.Add("toolbar");
        DockPanel.SetDock(toolbar, Dock.Top);
        sideDock.Children.Add(toolbar);

        var toolbarStack = new StackPanel { Spacing = 8 };
        toolbar.Child = toolbarStack;

        // The star column gives the title text all remaining width so it can wrap. The Auto column
        // sizes the counters to their content, so they never wrap.
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        toolbarStack.Children.Add(headerGrid);

        var headerText = new StackPanel
        {
            Spacing = 2,
            Margin = new Thickness(0, 0, 8, 0)
        };
        headerGrid.Children.Add(headerText);

        var tacticalTitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        tacticalTitle.Classes.Add("sectionTitle");
        BindResource(tacticalTitle, TextBlock.TextProperty, "Map.Tactical.Title");
        headerText.Children.Add(tacticalTitle);

        var tacticalCaption = new TextBlock { TextWrapping = TextWrapping.Wrap };
        tacticalCaption.Classes.Add("caption");
        BindResource(tacticalCaption, TextBlock.TextProperty, "Map.Tactical.Caption");
        headerText.Children.Add(tacticalCaption);

        var counters = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 2, 0)
        };
        Grid.SetColumn(counters, 1);
        headerGrid.Children.Add(counters);

        MessengerCountText = Named(scope, new TextBlock(), "MessengerCountText");
        // CreateCounter wraps the TextBlock in a badge, but the field keeps the inner TextBlock,
        // so counts are updated by setting its Text.
        counters.Children.Add(CreateCounter(MessengerCountText, "AccentSoftBrush", "AccentBrush", "Map.Tactical.MessengerCountToolTip"));

        HeardCountText = Named(scope, new TextBlock(), "HeardCountText");
        counters.Children.Add(CreateCounter(HeardCountText, "InsetBrush", "MutedBrush", "Map.Tactical.HeardCountToolTip"));

        var scopeLabel = new TextBlock();
        scopeLabel.Classes.Add("caption");
        BindResource(scopeLabel, TextBlock.TextProperty, "Map.ReceiveScope.Label");
        toolbarStack.Children.Add(scopeLabel);

        // As with the other combo boxes, each item's Tag carries a stable key and the label is
        // localized. Nothing is selected initially.
        ReceiveScopeBox = Named(scope, new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch }, "ReceiveScopeBox");
        ReceiveScopeBox.SelectionChanged += ReceiveScope_Changed;
        BindResource(ReceiveScopeBox, ToolTip.TipProperty, "Map.ReceiveScope.ToolTip");
        ReceiveScopeBox.Items.Add(CreateItem("city", "Setup.Internet.Scope.City"));
        ReceiveScopeBox.Items.Add(CreateItem("country", "Setup.Internet.Scope.Country"));
        ReceiveScopeBox.Items.Add(CreateItem("continent", "Setup.Internet.Scope.Continent"));
        ReceiveScopeBox.Items.Add(CreateItem("world", "Setup.Internet.Scope.World"));
        ReceiveScopeBox.Items.Add(CreateItem("messenger", "Setup.Internet.Scope.Messenger"));
        toolbarStack.Children.Add(ReceiveScopeBox);

        var listScroll = new ScrollViewer
        {
            Padding = new Thickness(12, 10, 12, 10),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        sideDock.Children.Add(listScroll);

        var listStack = new StackPanel { Spacing = 10 };
        listScroll.Content = listStack;

        // The list host and the empty state share one stack. The empty state starts hidden, and
        // because a hidden child takes no space, toggling visibility decides which of the two
        // shows.
        StationListHost = Named(scope, new StackPanel { Spacing = 1 }, "StationListHost");
        listStack.Children.Add(StationListHost);

        StationEmptyState = Named(scope, new StackPanel { IsVisible = false }, "StationEmptyState");
        StationEmptyState.Classes.Add("emptyState");
        listStack.Children.Add(StationEmptyState);

        // The icon's colour comes from its Foreground, bound here to the muted brush, rather than
        // from a fill on the geometry.
        var emptyIcon = new PathIcon
        {
            Width = 32,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Center,
            Data = Geometry.Parse("M12,3 C7.95,3 4.21,4.34 1.2,6.6 L12,21 L22.8,6.6 C19.79,4.34 16.05,3 12,3 Z M12,6 C14.76,6 17,8.24 17,11 C17,13.76 14.76,16 12,16 C9.24,16 7,13.76 7,11 C7,8.24 9.24,6 12,6 Z M12,9 C10.9,9 10,9.9 10,11 C10,12.1 10.9,13 12,13 C13.1,13 14,12.1 14,11 C14,9.9 13.1,9 12,9 Z")
        };
        BindResource(emptyIcon, TemplatedControl.ForegroundProperty, "MutedBrush");
        StationEmptyState.Children.Add(emptyIcon);

        var emptyText = new TextBlock();
        emptyText.Classes.Add("emptyText");
        BindResource(emptyText, TextBlock.TextProperty, "Map.Tactical.Empty");
        StationEmptyState.Children.Add(emptyText);

        return sidePanel;
    }

    /// <summary>
    /// Builds a rounded badge around the caller's TextBlock, changing that TextBlock in place:
    /// small semibold text, a brush bound by key, and "0" as the starting value. MinWidth 28 keeps
    /// a single-digit badge from shrinking below a fixed size.
    /// </summary>
    private static Border CreateCounter(TextBlock countText, string backgroundKey, string foregroundKey, string toolTipKey)
    {
        var badge = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 3, 8, 3),
            MinWidth = 28,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        BindResource(badge, Border.BackgroundProperty, backgroundKey);
        BindResource(badge, ToolTip.TipProperty, toolTipKey);

        BindResource(countText, TextBlock.FontSizeProperty, "FontSizeSmall");
        countText.FontWeight = FontWeight.SemiBold;
        BindResource(countText, TextBlock.ForegroundProperty, foregroundKey);
        countText.Text = "0";
        countText.HorizontalAlignment = HorizontalAlignment.Center;
        badge.Child = countText;

        return badge;
    }

    /// <summary>
    /// Builds one legend line: the symbol, then an 8-pixel gap, then muted text bound to textKey.
    /// Wrapping is turned on only when wrap is true.
    /// </summary>
    private static StackPanel CreateLegendRow(Control symbol, string textKey, bool wrap)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        row.Children.Add(symbol);

        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Classes.Add("muted");
        BindResource(text, TextBlock.TextProperty, textKey);
        if (wrap)
        {
            text.TextWrapping = TextWrapping.Wrap;
        }
        row.Children.Add(text);

        return row;
    }

    /// <summary>
    /// The colour string goes through Brush.Parse, so it must be a parseable colour such as
    /// "#RRGGBB". Font size is bound by resource key, so symbols scale with the theme's font sizes.
    /// Bold is applied only when requested.
    /// </summary>
    private static TextBlock CreateSymbol(string text, string color, string fontSizeKey, bool bold)
    {
        var symbol = new TextBlock
        {
            Text = text,
            Foreground = Brush.Parse(color)
        };
        BindResource(symbol, TextBlock.FontSizeProperty, fontSizeKey);
        if (bold)
        {
            symbol.FontWeight = FontWeight.Bold;
        }
        return symbol;
    }

    /// <summary>
    /// Pairs a fixed Tag, which handlers compare against, with localized content resolved from
    /// contentKey.
    /// </summary>
    private static ComboBoxItem CreateItem(string tag, string contentKey)
    {
        var item = new ComboBoxItem { Tag = tag };
        BindResource(item, ContentControl.ContentProperty, contentKey);
        return item;
    }

    /// <summary>
    /// Sets the control's Name and registers it in the shared scope under the same name, then
    /// returns it so it can be assigned inline. Registering a duplicate name, or registering after
    /// the scope is completed, makes Register throw.
    /// </summary>
    private static T Named<T>(NameScope scope, T control, string name) where T : Control
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// GetResourceObservable looks the key up from the target's place in the tree and pushes a new
    /// value whenever that lookup changes, including when the control is later attached. This is
    /// why binding at construction, before the view is in a window, still resolves the resource.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key)
    {
        target.Bind(property, target.GetResourceObservable(key));
    }
}
